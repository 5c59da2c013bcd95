using System;
using System.Collections.Generic;

namespace JalreZa.Data
{
	/// <summary>
	/// Provides the configurable empty values per type basis.
	/// </summary>
	public static class EmptyValues
	{
		#region Static Members

		/// <summary>
		/// Empty markers for the numeric types are their minimum values, not zero, except byte
		/// which uses 0; types not listed fall back to default or null.
		/// </summary>
		private static readonly Dictionary<Type, object> _typeEmptyValues = new Dictionary<Type, object>
		{
			{ typeof(byte), (byte)0 },
			{ typeof(short), short.MinValue },
			{ typeof(int), int.MinValue },
			{ typeof(long), long.MinValue },
			{ typeof(float), float.MinValue },
			{ typeof(double), double.MinValue },
			{ typeof(decimal), decimal.MinValue },
			{ typeof(DateTime), DateTime.MinValue },
			{ typeof(char), '\0' },
			{ typeof(Guid), Guid.Empty },
			{ typeof(string), string.Empty }
		};

		/// <summary>
		/// Gets the specified the T's empty value.
		/// </summary>
		/// <typeparam name="T">The type of value.</typeparam>
		/// <returns></returns>
		public static T Get<T>()
		{
			// For an unlisted T this returns default(T), e.g. 0 for uint or null for a reference
			// type.
			object value;

			if(!_typeEmptyValues.TryGetValue(typeof(T), out value))
				return default(T);

			return (T)value;
		}

		/// <summary>
		/// Gets the specified the type's empty value.
		/// </summary>
		/// <param name="type">The type value.</param>
		/// <returns></returns>
		public static object Get(Type type)
		{
			// Unlike Get<T>, an unlisted type gives null even for value types.
			object value;

			if(!_typeEmptyValues.TryGetValue(type, out value))
				return null;

			return value;
		}

		/// <summary>
		/// Try getting the specified the T's empty value.
		/// </summary>
		/// <typeparam name="T">The type of value.</typeparam>
		/// <returns></returns>
		public static bool TryGet<T>(out T value)
		{
			// Listed types return true with their marker; others return false with default(T).
			object emptyValue;

			if(_typeEmptyValues.TryGetValue(typeof(T), out emptyValue))
			{
				value = (T)emptyValue;
				return true;
			}
			else
			{
				value = default(T);
				return false;
			}
		}

		/// <summary>
		/// Tries to get the specified the type's empty value.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static bool TryGet(Type type, out object value)
		{
			return _typeEmptyValues.TryGetValue(type, out value);
		}

		/// <summary>
		/// Determines whether type is supported.
		/// </summary>
		/// <typeparam name="T">The type of value.</typeparam>
		/// <returns>
		///   <c>true</c> if type is supported; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsSupported<T>()
		{
			return _typeEmptyValues.ContainsKey(typeof(T));
		}

		/// <summary>
		/// Determines whether the specified type is supported.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <returns>
		///   <c>true</c> if the specified type is supported; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsSupported(Type type)
		{
			return _typeEmptyValues.ContainsKey(type);
		}

		#endregion
	}
}
