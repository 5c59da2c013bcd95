using System;
using JalreZa.Services;

namespace JalreZa.Data
{
	/// <summary>
	/// Represents converter converting target value into legal string for SQL without using the soft-wild-card (asterisk)
	/// </summary>
	public sealed class StrictSearchStringConverter : DataConverterBase<StrictSearchStringConverter, string, string>
	{
		/// <summary>
		/// Converts the source to target.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public override string ConvertSource(string source)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Converts the target to source.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <returns></returns>
		public override string ConvertTarget(string target)
		{
			// Same as SearchStringConverter but no trailing asterisk is added, so the term matches
			// as given.
			var converter = ServiceProvider.GetService<ISearchStringConverter>();

			// Text passes through unchanged when no ISearchStringConverter is registered.
			return converter == null ? target : converter.Convert(target);
		}
	}
}
