using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace JalreZa
{
	/// <summary>
	/// Provides specialized parameter map.
	/// </summary>
	[Serializable]
	public sealed class ParameterMap : Dictionary<string, object>
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ParameterMap"/> class.
		/// </summary>
		public ParameterMap()
		    : base(ParameterMapComparer.Instance)
		{ /* required by MobileFormatter  */ }

		/// <summary>
		/// Initializes a new instance of the <see cref="ParameterMap"/> class.
		/// </summary>
		/// <param name="capacity">The initial capacity of the map.</param>
		public ParameterMap(int capacity)
		    : base(capacity, ParameterMapComparer.Instance)
		{ /* required by MobileFormatter  */ }

		/// <summary>
		/// Initializes a new instance of the <see cref="ParameterMap"/> class.
		/// </summary>
		/// <param name="dictionary">Value to be copied to the newly-created instance.</param>
		public ParameterMap(IDictionary<string, object> dictionary)
		    : base(dictionary, ParameterMapComparer.Instance)
		{ /* required by MobileFormatter  */ }

		/// <summary>
		/// Initializes a new instance of the <see cref="ParameterMap"/> class.
		/// </summary>
		/// <param name="info">Object data.</param>
		/// <param name="context">Serialization context.</param>
		private ParameterMap(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ /* required by MobileFormatter  */ }

		#endregion // Constructors

		#region Public members

		/// <summary>
		/// Collects every missing key before throwing, so the message lists all of them. An empty
		/// keys array never throws.
		/// </summary>
		public void CheckRequired(params string[] keys)
		{
			List<string> missing = new List<string>(keys.Length);

			foreach (var k in keys)
			{
				if (!ContainsKey(k))
					missing.Add(k);
			}

			if (missing.Count > 0)
				throw new ArgumentException("Missing required parameters: " + String.Join(", ", missing));
		}

		/// <summary>
		/// Parses the specified string into a <see cref="ParameterMap"/>.
        /// The string must comply with the following format:
        ///     {key}={value}[&amp;{key}={value}]
		/// </summary>
		/// <param name="s">String to parse.</param>
		/// <returns>Parameter map.</returns>
		public static ParameterMap Parse(string s)
		{
            if (s == null)
                throw new ArgumentNullException(nameof(s));

			// For example, "a=(Int32)5&b=x" gives a as the int 5 and b as the string "x". A value
			// cannot hold '&' unless it is Base64-encoded.
			string[] parameterSplit   = s.Split(new[] { '&' });
		    ParameterMap result         = new ParameterMap(parameterSplit.Length);

            for (int i = 0; i < parameterSplit.Length; i++)
            {
                // A segment without '=' makes Substring throw ArgumentOutOfRangeException. An
                // empty input is one such segment.
                int separatorIndex      = parameterSplit[i].IndexOf('=');
                string key              = parameterSplit[i].Substring(0, separatorIndex);
                // Only the first '=' separates, so a value may itself contain '='.
                string rawValue         = parameterSplit[i].Substring(separatorIndex + 1);
                int convertStringDelim  = rawValue.StartsWith("(") ? rawValue.IndexOf(")") : -1;
                object value            = rawValue;

                // The type name needs at least one character, so "()x" stays the raw string "()x".
                if (convertStringDelim > 1)
                {
                    string convType     = rawValue.Substring(1, convertStringDelim - 1);
                    string convValue    = rawValue.Substring(convertStringDelim + 1);

                    // Base64 is decoded as UTF-8 text, so the value stays a string.
                    if (convType == "Base64")
                        value = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(convValue));
                    else
                    {
                        TypeCode tc;
                        // Other prefixes are read as TypeCode names. An unknown prefix leaves the
                        // whole raw value, prefix included, as a string. Conversion uses the
                        // invariant culture, so "1.5" reads the same on every machine.
                        if (Enum.TryParse(convType, out tc))
                            value = Convert.ChangeType(convValue, tc, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }

                // When a key repeats, the later segment overwrites the earlier one.
                result[key] = value;
            }

		    return result;
		}

		#endregion

		/// <summary>
		/// The dictionary's serialization constructor does not restore entries itself. This call
		/// rebuilds them once the object graph is complete.
		/// </summary>
		[OnDeserialized]
		void OnDeserialized(StreamingContext context)
		{
		    this.OnDeserialization(null);
		}
	}
}
