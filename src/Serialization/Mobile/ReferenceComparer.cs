/*
 * An equality comparer that treats two values as equal only when they are the same reference,
 * while hashing through the object's own GetHashCode.
 */
using System.Collections.Generic;

namespace JalreZa.Serialization.Mobile
{
    public sealed class ReferenceComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return obj.GetHashCode();
        }
    }
}
