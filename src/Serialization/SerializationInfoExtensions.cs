/*
 * Helpers for reading SerializationInfo: a lazily filled name set that tells whether a key exists,
 * and a typed GetValue that substitutes an empty value for null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using JalreZa.Data;

namespace JalreZa.Serialization
{
    public static class SerializationInfoExtensions
    {
        public sealed class NameSet
        {
            internal NameSet(SerializationInfo info)
            {
                this.enumerator = info.GetEnumerator();
                this.set = new HashSet<string>();
            }

            /// <summary>
            /// Reads the enumerator only as far as needed and remembers every name it passes, so
            /// later checks continue from where the last scan stopped. Once a miss has exhausted
            /// the enumerator, further lookups are answered from the set alone.
            /// </summary>
            public bool Contains(string name)
            {
                if (this.set.Contains(name))
                    return true;

                while (this.enumerator.MoveNext())
                {
                    string next = this.enumerator.Name;
                    this.set.Add(next);

                    if (next == name)
                        return true;
                }

                return false;
            }

            private readonly SerializationInfoEnumerator enumerator;
            private readonly HashSet<string> set;
        }


        public static NameSet GetNameSet(this SerializationInfo info)
        {
            return new NameSet(info);
        }

        /// <summary>
        /// A null result becomes the EmptyValues entry for T when one exists, otherwise default(T).
        /// </summary>
        public static T GetValue<T>(this SerializationInfo info, string name)
        {
            var t = typeof(T);
            var result = info.GetValue(name, t);

            if (result != null)
                return (T)result;

            if (EmptyValues.TryGet(t, out var empty))
                return (T)empty;

            return default(T);
        }
    }
}
