using JalreZa.Services;

namespace JalreZa.Data
{
	/// <summary>
	/// Represents converter converting target value into legal string for SQL
	/// </summary>
	public sealed class SearchStringConverter : DataConverterBase<SearchStringConverter, string, string>
	{
		/// <summary>
		/// Converts the source to target.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public override string ConvertSource(string source)
		{
			// Only the target-to-source direction is supported.
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Converts the target to source.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <returns></returns>
		public override string ConvertTarget(string target)
		{
			var converter = ServiceProvider.GetService<ISearchStringConverter>();
			// Appends the asterisk wildcard unless already present, e.g. "abc" becomes "abc*";
			// null and empty pass through unchanged.
			var value = string.IsNullOrEmpty(target) || target.EndsWith("*") ? target : target + "*";

			// Without a registered ISearchStringConverter the wildcard form is returned as is.
			return converter == null ? value : converter.Convert(value);
		}
	}
}
