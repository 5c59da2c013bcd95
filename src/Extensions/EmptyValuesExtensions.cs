using System;

namespace JalreZa.Extensions
{
  /// <summary>
  /// Contains methods for empty values handling.
  /// </summary>
  public static class EmptyValuesExtensions
  {
    #region int?

    /// <summary>
    /// Verifies that the Byte number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="b">The Byte number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static byte? ToNullable(this byte b)
    {
      // MinValue serves as the "empty" sentinel; for byte and char that is 0, so a real zero also
      // becomes null.
      return b != byte.MinValue ? b : default(byte?);
    }

    /// <summary>
    /// Verifies that the Int16 number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="s">The Int16 number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static short? ToNullable(this short s)
    {
      return s != short.MinValue ? s : default(short?);
    }

    /// <summary>
    /// Verifies that the Int32 number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="i">The Int32 number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static int? ToNullable(this int i)
    {
      // int.MinValue is treated as empty, so -2147483648 can never round-trip as a real value;
      // ToValue maps null back to it.
      return i != int.MinValue ? i : default(int?);
    }

    /// <summary>
    /// Verifies that the Int64 number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="l">The Int64 number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static long? ToNullable(this long l)
    {
      return l != long.MinValue ? l : default(long?);
    }

    /// <summary>
    /// Verifies that the Single number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="f">The Single number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static float? ToNullable(this float f)
    {
      // Exact comparison with float.MinValue; NaN is not equal to it and so is returned as a
      // value.
      return f != float.MinValue ? f : default(float?);
    }

    /// <summary>
    /// Verifies that the Double number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="d">The Double number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static double? ToNullable(this double d)
    {
      return d != double.MinValue ? d : default(double?);
    }

    /// <summary>
    /// Verifies that the Decimal number isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="d">The Decimal number to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static decimal? ToNullable(this decimal d)
    {
      return d != decimal.MinValue ? d : default(decimal?);
    }

    #endregion

    #region DateTime?

    /// <summary>
    /// Verifies that the DateTime instance isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="dt">The DateTime instance to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static DateTime? ToNullable(this DateTime dt)
    {
      // DateTime.MinValue (midnight, January 1 of year 1) is the empty sentinel for dates.
      return dt != DateTime.MinValue ? dt : default(DateTime?);
    }

    #endregion

    #region char?

    /// <summary>
    /// Verifies that the Char instance isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="ch">The Char instance to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static char? ToNullable(this char ch)
    {
      return ch != char.MinValue ? ch : default(char?);
    }

    #endregion

    #region Guid?

    /// <summary>
    /// Verifies that the Guid instance isn't an empty value. Empty values are converted
    /// to instances of null.
    /// </summary>
    /// <param name="g">The Guid instance to check.</param>
    /// <returns>Instance of null for empty value.</returns>
    public static Guid? ToNullable(this Guid g)
    {
      // Guid.Empty, all zeros, is the empty sentinel.
      return g != Guid.Empty ? g : default(Guid?);
    }

    #endregion

    #region int?

    /// <summary>
    /// Converts the Byte number to an empty value.
    /// </summary>
    /// <param name="b">The Byte number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static byte ToValue(this byte? b)
    {
      // Inverse of ToNullable: null becomes the MinValue sentinel, so x.ToValue().ToNullable()
      // returns x unchanged.
      return b.GetValueOrDefault(byte.MinValue);
    }

    /// <summary>
    /// Converts the Int16 number to an empty value.
    /// </summary>
    /// <param name="s">The Int16 number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static short ToValue(this short? s)
    {
      return s.GetValueOrDefault(short.MinValue);
    }

    /// <summary>
    /// Converts the Int32 number to an empty value.
    /// </summary>
    /// <param name="i">The Int32 number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static int ToValue(this int? i)
    {
      return i.GetValueOrDefault(int.MinValue);
    }

    /// <summary>
    /// Converts the Int64 number to an empty value.
    /// </summary>
    /// <param name="l">The Int64 number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static long ToValue(this long? l)
    {
      return l.GetValueOrDefault(long.MinValue);
    }

    /// <summary>
    /// Converts the Single number to an empty value.
    /// </summary>
    /// <param name="f">The Single number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static float ToValue(this float? f)
    {
      return f.GetValueOrDefault(float.MinValue);
    }

    /// <summary>
    /// Converts the Double number to an empty value.
    /// </summary>
    /// <param name="d">The Double number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static double ToValue(this double? d)
    {
      return d.GetValueOrDefault(double.MinValue);
    }

    /// <summary>
    /// Converts the Decimal number to an empty value.
    /// </summary>
    /// <param name="d">The Decimal number to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static decimal ToValue(this decimal? d)
    {
      return d.GetValueOrDefault(decimal.MinValue);
    }

    #endregion

    #region DateTime?

    /// <summary>
    /// Converts the DateTime number to an empty value.
    /// </summary>
    /// <param name="dt">The DateTime instance to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static DateTime ToValue(this DateTime? dt)
    {
      // Same rule as GetValueOrDefault: null maps to the DateTime.MinValue sentinel.
      return dt ?? DateTime.MinValue;
    }

    #endregion

    #region char?

    /// <summary>
    /// Converts the Char number to an empty value.
    /// </summary>
    /// <param name="ch">The Char instance to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static char ToValue(this char? ch)
    {
      return ch.GetValueOrDefault(char.MinValue);
    }

    #endregion

    #region Guid?

    /// <summary>
    /// Converts the GUID number to an empty value.
    /// </summary>
    /// <param name="g">The Guid instance to convert.</param>
    /// <returns>The converted instance or the empty value if nullable instance is null.</returns>
    public static Guid ToValue(this Guid? g)
    {
      return g ?? Guid.Empty;
    }

    #endregion

    #region int

    /// <summary>
    /// Converts the Byte instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="b">Byte instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this byte b)
    {
      // Sentinel values print as an empty string instead of their digits; for byte this means 0
      // prints as "".
      return b != byte.MinValue ? b.ToString() : string.Empty;
    }

    /// <summary>
    /// Converts the Int16 instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="s">Int16 instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this short s)
    {
      return s != short.MinValue ? s.ToString() : string.Empty;
    }

    /// <summary>
    /// Converts the Int32 instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="i">Int32 instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this int i)
    {
      // Uses the current culture; the provider overloads let callers fix the formatting.
      return i != int.MinValue ? i.ToString() : string.Empty;
    }

    /// <summary>
    /// Converts the Int64 instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="l">Int64 instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this long l)
    {
      return l != long.MinValue ? l.ToString() : string.Empty;
    }

    /// <summary>
    /// Converts the Single instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="f">Single instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this float f)
    {
      // Only the exact float.MinValue sentinel is blanked; other extreme values still print.
      return f != float.MinValue ? f.ToString() : string.Empty;
    }

    /// <summary>
    /// Converts the Double instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="d">Double instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this double d)
    {
      return d != double.MinValue ? d.ToString() : string.Empty;
    }

    /// <summary>
    /// Converts the Decimal instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="d">Decimal instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this decimal d)
    {
      return d != decimal.MinValue ? d.ToString() : string.Empty;
    }

    #endregion

    #region DateTime

    /// <summary>
    /// Converts the DateTime instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="dt">DateTime instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this DateTime dt)
    {
      return dt != DateTime.MinValue ? dt.ToString() : string.Empty;
    }

    #endregion

    #region char

    /// <summary>
    /// Converts the Char instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="ch">Char instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this char ch)
    {
      // char.MinValue is the null character, which would print as an invisible character, so it
      // becomes "".
      return ch != char.MinValue ? ch.ToString() : string.Empty;
    }

    #endregion

    #region Guid

    /// <summary>
    /// Converts the GUID instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="g">Guid instance to convert.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this Guid g)
    {
      return g != Guid.Empty ? g.ToString() : string.Empty;
    }

    #endregion

    #region int

    /// <summary>
    /// Converts the Byte instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="b">Byte instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this byte b, IFormatProvider provider)
    {
      // Same sentinel rule as the parameterless overloads, with formatting taken from provider.
      return b != byte.MinValue ? b.ToString(provider) : string.Empty;
    }

    /// <summary>
    /// Converts the Int16 instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="s">Int16 instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this short s, IFormatProvider provider)
    {
      return s != short.MinValue ? s.ToString(provider) : string.Empty;
    }

    /// <summary>
    /// Converts the Int32 instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="i">Int32 instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this int i, IFormatProvider provider)
    {
      return i != int.MinValue ? i.ToString(provider) : string.Empty;
    }

    /// <summary>
    /// Converts the Int64 instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="l">Int64 instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this long l, IFormatProvider provider)
    {
      return l != long.MinValue ? l.ToString(provider) : string.Empty;
    }

    /// <summary>
    /// Converts the Single instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="f">Single instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this float f, IFormatProvider provider)
    {
      return f != float.MinValue ? f.ToString(provider) : string.Empty;
    }

    /// <summary>
    /// Converts the Double instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="d">Double instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this double d, IFormatProvider provider)
    {
      return d != double.MinValue ? d.ToString(provider) : string.Empty;
    }

    /// <summary>
    /// Converts the Decimal instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="d">Decimal instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this decimal d, IFormatProvider provider)
    {
      return d != decimal.MinValue ? d.ToString(provider) : string.Empty;
    }

    #endregion

    #region DateTime

    /// <summary>
    /// Converts the DateTime instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="dt">DateTime instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this DateTime dt, IFormatProvider provider)
    {
      return dt != DateTime.MinValue ? dt.ToString(provider) : string.Empty;
    }

    #endregion

    #region char

    /// <summary>
    /// Converts the Char instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="ch">Char instance to convert.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this char ch, IFormatProvider provider)
    {
      return ch != char.MinValue ? ch.ToString(provider) : string.Empty;
    }

    #endregion

    #region int

    public static string ToSafeString(this byte b, string format)
    {
      // An invalid format string throws FormatException only for non-sentinel values, since the
      // sentinel never reaches ToString.
      return b != byte.MinValue ? b.ToString(format) : string.Empty;
    }

    public static string ToSafeString(this short s, string format)
    {
      return s != short.MinValue ? s.ToString(format) : string.Empty;
    }

    public static string ToSafeString(this int i, string format)
    {
      return i != int.MinValue ? i.ToString(format) : string.Empty;
    }

    public static string ToSafeString(this long l, string format)
    {
      return l != long.MinValue ? l.ToString(format) : string.Empty;
    }

    public static string ToSafeString(this float f, string format)
    {
      return f != float.MinValue ? f.ToString(format) : string.Empty;
    }

    public static string ToSafeString(this double d, string format)
    {
      return d != double.MinValue ? d.ToString(format) : string.Empty;
    }

    public static string ToSafeString(this decimal d, string format)
    {
      return d != decimal.MinValue ? d.ToString(format) : string.Empty;
    }

    #endregion

    #region DateTime

    /// <summary>
    /// Converts the DateTime instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="dt">DateTime instance to convert.</param>
    /// <param name="format">Format string.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this DateTime dt, string format)
    {
      return dt != DateTime.MinValue ? dt.ToString(format) : string.Empty;
    }

    #endregion

    #region Guid

    /// <summary>
    /// Converts the GUID instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="g">Guid instance to convert.</param>
    /// <param name="format">Format string.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this Guid g, string format)
    {
      // Guid accepts only its own format specifiers, such as "N" or "D"; an empty Guid returns ""
      // whatever the format.
      return g != Guid.Empty ? g.ToString(format) : string.Empty;
    }

    #endregion

    #region int

    public static string ToSafeString(this byte b, string format, IFormatProvider provider)
    {
      return b != byte.MinValue ? b.ToString(format, provider) : string.Empty;
    }

    public static string ToSafeString(this short s, string format, IFormatProvider provider)
    {
      return s != short.MinValue ? s.ToString(format, provider) : string.Empty;
    }

    public static string ToSafeString(this int i, string format, IFormatProvider provider)
    {
      return i != int.MinValue ? i.ToString(format, provider) : string.Empty;
    }

    public static string ToSafeString(this long l, string format, IFormatProvider provider)
    {
      return l != long.MinValue ? l.ToString(format, provider) : string.Empty;
    }

    public static string ToSafeString(this float f, string format, IFormatProvider provider)
    {
      return f != float.MinValue ? f.ToString(format, provider) : string.Empty;
    }

    public static string ToSafeString(this double d, string format, IFormatProvider provider)
    {
      return d != double.MinValue ? d.ToString(format, provider) : string.Empty;
    }

    public static string ToSafeString(this decimal d, string format, IFormatProvider provider)
    {
      return d != decimal.MinValue ? d.ToString(format, provider) : string.Empty;
    }

    #endregion

    #region DateTime

    /// <summary>
    /// Converts the DateTime instance with empty value to a string (instance of an empty by default).
    /// </summary>
    /// <param name="dt">DateTime instance to convert.</param>
    /// <param name="format">Format string.</param>
    /// <param name="provider">Provider of formatting callback.</param>
    /// <returns>String instance.</returns>
    public static string ToSafeString(this DateTime dt, string format, IFormatProvider provider)
    {
      return dt != DateTime.MinValue ? dt.ToString(format, provider) : string.Empty;
    }

    #endregion

    #region Guid

    public static string ToSafeString(this Guid g, string format, IFormatProvider provider)
    {
      // Guid's IFormattable implementation ignores the provider; only format affects the output.
      return g != Guid.Empty ? g.ToString(format, provider) : string.Empty;
    }
    #endregion
  }
}
