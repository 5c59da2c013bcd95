/*
 * Finds placeholders written as [@Name@] in a string and resolves them, either to a
 * caller-supplied ParameterMap value or, through GetEntry, to a value from the current user's
 * identity or UI culture. ReplaceParameters substitutes each placeholder with its converted value.
 * GetParameters collects the distinct names with their GetEntry values.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Text.RegularExpressions;
using JalreZa.Extensions;
using JalreZa.Security;

namespace JalreZa.Components
{
	public static class ParameterSupport
	{
		private static readonly Regex _parametersRegex = new Regex("(?<=\\[@).+?(?=@\\])", RegexOptions.Compiled);
		/// <summary>
		/// Matches the whole token including its delimiters, so Replace removes them along with the
		/// name.
		/// </summary>
		private static readonly Regex _replaceParametersRegex = new Regex("\\[@(?<ParameterName>.+?)@\\]", RegexOptions.Compiled);
		
		public static string[] GetParameterNames(string parameterString)
		{
			if (parameterString == null)
				throw new ArgumentNullException(nameof(parameterString));

			var matchCollection = _parametersRegex.Matches(parameterString);

			// Duplicated names appear once per occurrence; GetParameters takes each name once.
			return matchCollection.Cast<Match>().Select(i => i.Value).ToArray();
		}

		public static ParameterMap GetParameters(string parameterString)
		{
			if (parameterString == null)
				throw new ArgumentNullException(nameof(parameterString));

			return GetParameters(GetParameterNames(parameterString));
		}

		public static ParameterMap GetParameters(string[] parameterNames)
		{
			if (parameterNames == null)
				throw new ArgumentNullException(nameof(parameterNames));

			return parameterNames.Distinct().ToParameterMap(i => i, GetEntry);
		}

		public static string ReplaceParameters(string parameterString)
		{
			return ReplaceParameters(parameterString, null);
		}

		public static string ReplaceParameters(string parameterString, ParameterMap parameters)
		{
			return ReplaceParameters(parameterString, parameters, null);
		}

		public static string ReplaceParameters(string parameterString, ParameterMap parameters, Func<object, string> valueConverter)
		{
			if (parameterString == null)
				throw new ArgumentNullException(nameof(parameterString));

			if (valueConverter == null)
				valueConverter = DefaultValueConverter;

			return _replaceParametersRegex
				.Replace(
					parameterString,
					m =>
					{
						var parameterName = m.Groups["ParameterName"].Value;

						object value;

						// Map entries take priority. Without a map or a matching entry the name
						// falls back to GetEntry, and unknown names give null, which the default
						// converter turns into an empty string.
						if (parameters == null || !(parameters.TryGetValue(parameterName, out value)))
							value = GetEntry(parameterName);

						return valueConverter.Invoke(value);
					});
		}

		static string DefaultValueConverter(object value)
		{
			// Invariant culture keeps output independent of the thread culture, so 1.5 never
			// becomes "1,5".
			return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		static object GetEntry(string key)
		{
			switch (key)
			{
				case "IDSession":
					return ApplicationContext.User.Identity.IDSession;

				case "IDUser":
					return ApplicationContext.User.Identity.IDUser;

				case "IDOwner":
					return ApplicationContext.User.Identity.IDOwner;

				case "IDBranch":
					return ApplicationContext.User.Identity.IDBranch;

				case "IDStock":
					return ApplicationContext.User.Identity.IDStock;

				case "IDLogedLocation":
					var identity = ApplicationContext.User.Identity;
					// int.MinValue means no stock, so the branch stands in as the location.
					return identity.IDStock != int.MinValue ? identity.IDStock : identity.IDBranch;

				case "LanguageCode":
					return Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToUpper();

				default:
					return null;
			}
		}
	}
}
