using System;
using System.Globalization;
using System.Linq;

namespace JalreZa.Data
{
	/// <summary>
	/// Represents converter converting comma separated string to array of items and vice versa.
	/// </summary>
	/// <typeparam name="TItem">The type of item.</typeparam>
	public sealed class ListConverter<TItem> : DataConverterBase<ListConverter<TItem>, string, TItem[]>
	{
		/// <summary>
		/// Converts the source to target.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		public override TItem[] ConvertSource(string source)
		{
			// Null, empty or whitespace-only input yields an empty array rather than null.
			if(string.IsNullOrWhiteSpace(source))
				return Array.Empty<TItem>();

			// Empty entries are dropped, so "1,,2" gives two items; parts are not trimmed, so " 2"
			// is handed to ChangeType with its space.
			var parts = source.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var items = new TItem[parts.Length];
			var itemType = typeof(TItem);
			var culture = CultureInfo.InvariantCulture;

			for(var i = 0; i < parts.Length; i++)
				items[i] = (TItem)Convert.ChangeType(parts[i], itemType, culture);

			return items;
		}

		/// <summary>
		/// Converts the target to source.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <returns></returns>
		public override string ConvertTarget(TItem[] target)
		{
			// Null and empty arrays both become an empty string, so the round trip of null gives
			// an empty array.
			if(target == null || target.Length == 0)
				return string.Empty;

			var culture = CultureInfo.InvariantCulture;

			return string.Join(",", target.Select(i => Convert.ToString(i, culture)));
		}
	}
}
