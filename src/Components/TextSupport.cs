/*
 * Text helpers that strip accents and replace non-breaking spaces (char 160) with ordinary spaces.
 */
using System.Globalization;
using System.Text;

namespace JalreZa.Components
{
	public static class TextSupport
	{
		public static string RemoveDiacritics(string s)
		{
			// FormD splits "é" into "e" plus a combining accent, and that accent's NonSpacingMark
			// category drops it below.
			var normalizedString = s.Normalize(NormalizationForm.FormD);
			var stringBuilder = new StringBuilder();

			for (var i = 0; i < normalizedString.Length; i++)
			{
				char c = normalizedString[i];

				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
					stringBuilder.Append(c);
			}

			return (stringBuilder.ToString());
		}

		public static string ReplaceNonBreakingSpace(string s)
		{
			return string.IsNullOrEmpty(s) ? s : s.Replace(System.Convert.ToChar(160), ' ');
		}
	}
}
