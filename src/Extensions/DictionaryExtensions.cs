using System.Collections.Generic;

namespace JalreZa.Extensions
{
  /// <summary>
  /// Contains methods for operation with System.Collections.Generic.Dictionaries classes.
  /// </summary>
  public static class DictionaryExtensions
  {
    /// <summary>
    /// Adds the elements of the specified collection to the specified Dictionary.
    /// </summary>
    /// <typeparam name="TKey">The type of the keys in the dictionary.</typeparam>
    /// <typeparam name="TValue">The type of the values in the dictionary.</typeparam>
    /// <param name="dictionary">The Dictionary to which the elements should be added.</param>
    /// <param name="keyValuePairs">The collection whose elements should be added.</param>
    public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> keyValuePairs)
    {
      // Uses Add, so a key already present, or repeated in keyValuePairs, throws ArgumentException
      // and leaves the pairs added before it in the dictionary.
      foreach (var pair in keyValuePairs)
        dictionary.Add(pair.Key, pair.Value);
    }
  }
}
