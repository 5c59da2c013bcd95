using System.Globalization;

namespace JalreZa.Data
{
	/// <summary>
	/// Represents converter converting string to string with a decimal format and vice versa.
	/// </summary>
	public sealed class DecimalDegreeStringConverter : DataConverterBase<DecimalDegreeStringConverter, string, string>
	{
		/// <summary>
		/// Converts the source to target.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public override string ConvertSource(string source)
		{
			// Source text is always parsed as invariant (dot decimal separator) and written back
			// in the current culture; text that does not parse is returned unchanged.
			decimal value;

			return !decimal.TryParse(source, NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? source : value.ToString("G");
		}

		/// <summary>
		/// Converts the target to source.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <returns></returns>
		public override string ConvertTarget(string target)
		{
			decimal value;
			
			// Reverse direction: target text is parsed in the current culture and written
			// invariant, e.g. "12,5" under a comma culture becomes "12.5".
			return !decimal.TryParse(target, out value) ? target : value.ToString("G", CultureInfo.InvariantCulture);
		}
	}
}
