using System;
using System.Text;
using System.Xml;

namespace JalreZa.Data
{
	/// <summary>
	/// Converts types to/from XSD compliant format.
	/// </summary>
	public class XmlConvert : System.Xml.XmlConvert
	{
		/// <summary>
		/// Parses XSD-formatted text into the requested type; both arguments are required.
		/// </summary>
		public static object ChangeType(string value, Type conversionType)
		{
			if(value == null)
				throw new ArgumentNullException(nameof(value));

			if(conversionType == null)
				throw new ArgumentNullException(nameof(conversionType));

			if(conversionType == typeof(bool))
				return XmlConvert.ToBoolean(value);

			if(conversionType == typeof(byte))
				return XmlConvert.ToByte(value);

			if(conversionType == typeof(char))
				return XmlConvert.ToChar(value);

			// DateTime is read into local time, matching ToString which writes DateTime in local
			// mode.
			if(conversionType == typeof(DateTime))
				return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Local);

			if(conversionType == typeof(DateTimeOffset))
				return XmlConvert.ToDateTimeOffset(value);

			if(conversionType == typeof(decimal))
				return XmlConvert.ToDecimal(value);

			if(conversionType == typeof(double))
				return XmlConvert.ToDouble(value);

			if(conversionType == typeof(Guid))
				return XmlConvert.ToGuid(value);

			if(conversionType == typeof(short))
				return XmlConvert.ToInt16(value);

			if(conversionType == typeof(int))
				return XmlConvert.ToInt32(value);

			if(conversionType == typeof(long))
				return XmlConvert.ToInt64(value);

			if(conversionType == typeof(sbyte))
				return XmlConvert.ToSByte(value);

			if(conversionType == typeof(float))
				return XmlConvert.ToSingle(value);

			if(conversionType == typeof(System.TimeSpan))
				return XmlConvert.ToTimeSpan(value);

			if(conversionType == typeof(ushort))
				return XmlConvert.ToUInt16(value);

			if(conversionType == typeof(uint))
				return XmlConvert.ToUInt32(value);

			if(conversionType == typeof(ulong))
				return XmlConvert.ToUInt64(value);

			if(conversionType == typeof(string))
				return value;

			//default
			if(conversionType.IsEnum)
				return Enum.Parse(conversionType, value, true);

			// Any other type yields null instead of an exception.
			return null;
		}

		/// <summary>
		/// Determines whether a string as a whole is XSD compatible.
		/// </summary>
		/// <param name="value">The string.</param>
		/// <returns>
		///   <c>true</c> if the string contains only compatible characters; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsXmlChars(string value)
		{
			// Null and empty strings count as compatible.
			if(string.IsNullOrEmpty(value))
				return true;

			var length = value.Length;

			for(var i = 0; i < length; i++)
				if(!System.Xml.XmlConvert.IsXmlChar(value[i]))
					return false;

			return true;
		}

		/// <summary>
		/// Coverts a string to an enumerable type.
		/// </summary>
		/// <typeparam name="T">The type of the enum.</typeparam>
		/// <param name="value">The string to convert from.</param>
		/// <returns>The type to convert to.</returns>
		public static T ToEnum<T>(string value) where T : struct
		{
			if(value == null)
				throw new ArgumentNullException(nameof(value));

			var type = typeof(T);

			if(!type.IsEnum)
				throw new ArgumentException("T is not an enumeration type.");

			// Case-insensitive parse; an unknown name throws ArgumentException.
			return (T)Enum.Parse(type, value, true);
		}

		/// <summary>
		/// Converts an object to a string, usually by calling ToString. String objects are checked for validity before they are converted.
		/// </summary>
		/// <param name="value">The object to be converted.</param>
		/// <returns>A string representation of the object.</returns>
		public new static string ToString(object value)
		{
			if(value == null)
				throw new ArgumentNullException(nameof(value));

			if(value is bool)
				return System.Xml.XmlConvert.ToString((bool)value);

			if(value is byte)
				return System.Xml.XmlConvert.ToString((byte)value);

			if(value is char)
				return System.Xml.XmlConvert.ToString((char)value);

			if(value is DateTimeOffset)
				return System.Xml.XmlConvert.ToString((DateTimeOffset)value);

			if(value is decimal)
				return System.Xml.XmlConvert.ToString((decimal)value);

			if(value is double)
				return System.Xml.XmlConvert.ToString((double)value);

			if(value is Guid)
				return System.Xml.XmlConvert.ToString((Guid)value);

			if(value is short)
				return System.Xml.XmlConvert.ToString((short)value);

			if(value is int)
				return System.Xml.XmlConvert.ToString((int)value);

			if(value is long)
				return System.Xml.XmlConvert.ToString((long)value);

			if(value is sbyte)
				return System.Xml.XmlConvert.ToString((sbyte)value);

			if(value is float)
				return System.Xml.XmlConvert.ToString((float)value);

			if(value is TimeSpan)
				return System.Xml.XmlConvert.ToString((TimeSpan)value);

			if(value is ushort)
				return System.Xml.XmlConvert.ToString((ushort)value);

			if(value is uint)
				return System.Xml.XmlConvert.ToString((uint)value);

			if(value is ulong)
				return System.Xml.XmlConvert.ToString((ulong)value);

			// DateTime is tested last but is not a subtype of any earlier branch, so order does
			// not change results.
			if(value is DateTime)
				return System.Xml.XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Local);

			// Unlisted types, including string and enums, use their own ToString without XSD
			// checking.
			return value.ToString();
		}

		/// <summary>
		/// Removes unsupported characters (XSD)
		/// </summary>
		/// <param name="value">The string.</param>
		/// <returns>String containing only XSD compatible characters.</returns>
		public static string ToXmlCharsString(string value)
		{
			if(string.IsNullOrEmpty(value))
				return value;

			var length = value.Length;
			// The builder is created only on the first invalid character, so clean input returns
			// the same instance without allocation.
			StringBuilder builder = null;
			var copied = false;

			for(var i = 0; i < length; i++)
			{
				var c = value[i];

				if(System.Xml.XmlConvert.IsXmlChar(c))
				{
					if(copied)
						builder.Append(c);
				}
				else
				{
					if(!copied)
					{
						copied = true;
						// Copies the i valid characters before the first invalid one; capacity is
						// the full length.
						builder = new StringBuilder(value, 0, i, length);
					}
				}
			}

			// Null and all-valid input are returned unchanged.
			if(!copied)
				return value;

			return builder.ToString();
		}
	}
}
