using System;
using System.Reflection;
using System.Collections.Generic;
using JalreZa.Data;

namespace JalreZa.Components
{
	/// <summary>
	/// The dictionary service.
	/// </summary>
	public static class DictionarySupport
	{
		#region Methods

		/// <summary>
		///Checks for null-values ar not existing key.
		/// </summary>
		/// <param name="parameters">Dictionary holding the parameters.</param>
		/// <param name="codes">An array of codes, parameters must have.</param>
		/// <exception cref="System.NullReferenceException" />
		public static void CheckParameters(Dictionary<string, object> parameters, string[] codes)
		{
			// True once a missing code has been recorded; used both for comma placement and for
			// the final throw.
			var first = false;

			var values = new System.Text.StringBuilder();

			var count = codes.Length;

			for(var i = 0; i < count; i++)
			{
				var code = codes[i];

				// Absent keys and null values count as missing alike.
				if(!parameters.ContainsKey(code) || parameters[code] == null)
				{
					//it is last and there is at least one more submited code
					if(first)
						values.Append(","); //adding correct punctuation

					//add code to print out
					values.Append(code);

					first = true;
				}
			}

			// All missing codes are reported together, comma-separated, e.g. "a,c".
			if(first) throw new NullReferenceException("The method has expexted following parameters, which was not supplied: " + values);
		}

		/// <summary>
		/// Gets the parameter value or default.
		/// </summary>
		/// <typeparam name="T">The type of value to return.</typeparam>
		/// <param name="parameters">The parameters.</param>
		/// <param name="parameterName">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public static T GetParameterValueOrDefault<T>(Dictionary<string, object> parameters, string parameterName, T defaultValue)
		{
			// Only values already of type T count; a convertible value of another type gives the
			// default instead of being converted.
			return HasParameterValue<T>(parameters, parameterName) ? GetParameterValue<T>(parameters, parameterName) : defaultValue;
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <typeparam name="T">The type of value to return.</typeparam>
		/// <param name="parameters">The parameters.</param>
		/// <param name="parameterName">Name of the parameter.</param>
		/// <param name="throwOnError">if set to <c>true</c> [throw on error on missing value].</param>
		/// <returns></returns>
		public static T GetParameterValue<T>(Dictionary<string, object> parameters, string parameterName, bool throwOnError = false)
		{
			if (parameters == null)
				throw new ArgumentNullException(nameof(parameters));

			if (string.IsNullOrEmpty(parameterName))
				throw new ArgumentException(nameof(parameterName));

			// Start from the per-type empty marker, so a missing or null value of int gives
			// int.MinValue, not 0.
			var value = EmptyValues.Get<T>();

			try
			{
				if (parameters.ContainsKey(parameterName))
				{
					var type = typeof(T);

					// Nullable<X> is converted through X, since ChangeType cannot target the
					// nullable type.
					if (Nullable.GetUnderlyingType(type) != null)
						type = Nullable.GetUnderlyingType(type);

					if (parameters[parameterName] != null)
					{
						if (type.IsAssignableFrom(parameters[parameterName].GetType()))
							value = (T)parameters[parameterName];
						else
							value = (T)Convert.ChangeType(parameters[parameterName], type);
					}
				}
				else if (throwOnError)
					throw new KeyNotFoundException(string.Format("Parameter with key {0} was not found in dictionary.", parameterName));
			}
			catch (Exception ex)
			{
				if (throwOnError)
					throw ex;
			}

			return value;
		}

		/// <summary>
		/// Gets the string value of parameter.
		/// </summary>
		/// <param name="parameters">The parameters.</param>
		/// <param name="parameterName">The name.</param>
		/// <param name="throwOnError">if set to <c>true</c> [throw on missing value].</param>
		/// <returns></returns>
		public static string GetParameterStringValue(Dictionary<string, object> parameters, string parameterName, bool throwOnError = false)
		{
			if (parameters == null)
				throw new ArgumentNullException(nameof(parameters));

			if (string.IsNullOrEmpty(parameterName))
				throw new ArgumentException(nameof(parameterName));

			string value = null;

			if (parameters.ContainsKey(parameterName))
			{
				// Present keys with null value give null, same as absent ones when not throwing.
				if (parameters[parameterName] != null)
					value = parameters[parameterName].ToString();
			}
			else if (throwOnError)
				throw new KeyNotFoundException(string.Format("Parameter with key {0} was not found in dictionary.", parameterName));

			return value;
		}

		/// <summary>
		/// Determines whether paramters has value.
		/// </summary>
		/// <typeparam name="T">The type of value to return.</typeparam>
		/// <param name="parameters">The parameters.</param>
		/// <param name="parameterName">Name of the parameter.</param>
		/// <returns></returns>
		public static bool HasParameterValue<T>(Dictionary<string, object> parameters, string parameterName)
		{
			if (parameters == null)
				throw new ArgumentNullException(nameof(parameters));

			if (string.IsNullOrEmpty(parameterName))
				throw new ArgumentException(nameof(parameterName));

			// Type check uses "is", so boxed values of the exact type and subtypes pass; an int
			// does not pass as long.
			return parameters.ContainsKey(parameterName) && parameters[parameterName] != null && parameters[parameterName] is T;
		}

		#endregion
	}
}
