using System;
using System.Collections.Generic;

namespace JalreZa.Extensions
{
  /// <summary>
  /// Contains methods for operation with IEnumerable{TSource} generic structures.
  /// </summary>
  public static class EnumerableExtensions
  {
    /// <summary>
    /// Creates a ParameterMap from an IEnumerable{TSource}.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements of source.</typeparam>
    /// <typeparam name="TElement">The type of the value returned by elementSelector.</typeparam>
    /// <param name="source">An IEnumerable{TSource} to create a ParameterMap from.</param>
    /// <param name="keySelector">A function to extract a key from each element.</param>
    /// <param name="elementSelector">A transform function to produce a result element value from each element.</param>
    /// <returns>Returns a ParameterMap.</returns>
    public static ParameterMap ToParameterMap<TSource, TElement>(this IEnumerable<TSource> source, Func<TSource, string> keySelector, Func<TSource, TElement> elementSelector)
    {
      // Checks run at call time because this method is not an iterator, unlike Traverse.
      if (source == null)
        throw new ArgumentNullException("source");

      if (keySelector == null)
        throw new ArgumentNullException("keySelector");

      if (elementSelector == null)
        throw new ArgumentNullException("elementSelector");

      var map = new ParameterMap();
      // Each key goes through ParameterMap.Add, so duplicate keys behave as that method does.
      foreach (TSource item in source)
        map.Add(keySelector(item), elementSelector(item));

      return map;
    }

    /// <summary>
    /// Enumerates all sub-structures extracted from the source collection.
    /// </summary>
    /// <typeparam name="T">Type of the collection item.</typeparam>
    /// <param name="source">An IEnumerable{T} to traverse.</param>
    /// <param name="traversed">A function to translate item to IEnumerable{T} when arriving at an item.</param>
    /// <returns>An IEnumerable{T} that contains items of all sub-sequences.</returns>
    public static IEnumerable<T> Traverse<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> traversed)
    {
      // Lazy depth-first pre-order: each item is yielded before its children, so for A with
      // children B and C, and B with child D, the order is A, B, D, C.
      foreach (T item in source)
      {
        yield return item;

        // A null child sequence ends that branch; a cycle in the data recurses until the stack
        // runs out.
        var seq = traversed(item);
        // Each nested level adds another iterator, so very deep trees cost stack depth and time
        // per item.
        if (seq != null)
          foreach (T i in Traverse(seq, traversed))
            yield return i;
      }
    }
  }
}
