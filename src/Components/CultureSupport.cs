/*
 * Resolves a CultureInfo from language and country ids or codes, and hands out disposable blocks
 * that switch the current thread's culture and UI culture to it. Every GetCultureBlock overload
 * funnels into the CultureInfo overload, which captures the thread's cultures before building the
 * block.
 */
using System;
using System.Threading;
using JalreZa.Business;
using System.Globalization;

namespace JalreZa.Components
{
	public static class CultureSupport
	{
		public static CultureInfo GetCulture(int idLanguage, int idCountry)
		{
			var languageCode = ToolSupport.GetDial("LanguageX").GetEntry("ID", idLanguage).Code;
			// int.MinValue means no country, giving an empty code and so a language-only culture.
			var countryCode = idCountry == int.MinValue ? string.Empty : ToolSupport.GetDial("CountryX").GetEntry("ID", idCountry).Code;

			return GetCulture(languageCode, countryCode);
		}

		public static CultureInfo GetCulture(string languageCode, string countryCode)
		{
			// The language code is lowercased and the country code kept as given, so "DE" with
			// "AT" gives "de-AT" and "DE" with no country gives "de".
			return CultureInfo.GetCultureInfo(string.IsNullOrEmpty(countryCode) ? languageCode.ToLower() : string.Concat($"{languageCode.ToLower()}-{countryCode}"));
		}

		public static IDisposable GetCultureBlock(int idLanguage)
		{
			return GetCultureBlock(idLanguage, int.MinValue);
		}

		public static IDisposable GetCultureBlock(int idLanguage, int idCountry)
		{
			return GetCultureBlock(GetCulture(idLanguage, idCountry));
		}

		public static IDisposable GetCultureBlock(string languageCode)
		{
			return GetCultureBlock(languageCode, string.Empty);
		}

		public static IDisposable GetCultureBlock(string languageCode, string countryCode)
		{
			return GetCultureBlock(GetCulture(languageCode, countryCode));
		}
		
		public static IDisposable GetCultureBlock(CultureInfo culture)
		{
			// Captured when the block is created, so the restore action returns to the cultures
			// active at this call.
			var originalCulture = Thread.CurrentThread.CurrentCulture;
			var originalUICulture = Thread.CurrentThread.CurrentUICulture;

			return new StateBlock
			(
				() =>
				{
					Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
				},
				() =>
				{
					Thread.CurrentThread.CurrentCulture = originalCulture;
					Thread.CurrentThread.CurrentUICulture = originalUICulture;
				}
			);
		}
	}
}
