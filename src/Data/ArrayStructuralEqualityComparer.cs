/*
 * Compares arrays by their elements rather than by reference, so equal contents give equal results
 * and equal hashes, as dictionary keys need. Both methods go through the array's
 * IStructuralEquatable implementation with the default object comparer.
 */
using System.Collections;
using System.Collections.Generic;

namespace JalreZa.Data
{
    public class ArrayStructuralEqualityComparer<T> : IEqualityComparer<T[]>
    {
        private static ArrayStructuralEqualityComparer<T> _default;

        public static ArrayStructuralEqualityComparer<T> Default => _default ??= new ArrayStructuralEqualityComparer<T>();

        public bool Equals(T[] x, T[] y) => ((IStructuralEquatable)x).Equals(y, System.Collections.Generic.EqualityComparer<object>.Default);

        public int GetHashCode(T[] obj) => ((IStructuralEquatable)obj).GetHashCode(System.Collections.Generic.EqualityComparer<object>.Default);
    }
}
