/*
 * Dictionary of values keyed by DataMapping, where keys match on Name alone. String lookups reuse
 * one scratch DataMapping per thread, renamed on each call, so reading by string allocates no key.
 */
using System;
using System.Collections.Generic;

namespace JalreZa.Data
{
    public sealed class DataMap : Dictionary<DataMapping, object>
    {
        private static readonly EqualityComparer DefaultEqualityComparer = new EqualityComparer();

        public DataMap() : base(DefaultEqualityComparer) { }
        public DataMap(int capacity) : base(capacity, DefaultEqualityComparer) { }


        private sealed class EqualityComparer : IEqualityComparer<DataMapping>
        {
            public bool Equals(DataMapping x, DataMapping y) => x.Name == y.Name;
            public int GetHashCode(DataMapping obj) => obj.Name.GetHashCode();
        }

        /// <summary>
        /// Each thread has its own scratch key, so lookups on different threads don't rename each
        /// other's key. The field starts null on every thread, hence the lazy creation below.
        /// </summary>
        [ThreadStatic]
        private static DataMapping CachedKey;

        private static DataMapping GetCachedKey(string key)
        {
            if (CachedKey == null) CachedKey = DataMapping.GetCachableKey();

            CachedKey.SetName(key);

            return CachedKey;
        }

        new public object this[string key]
        {
            get { return base[GetCachedKey(key)]; }
            set
            {
                var cachedKey = GetCachedKey(key);
                // A replaced entry keeps its original key object, so any PropertyInfo it carries
                // is kept. A new entry needs a fresh DataMapping because the scratch key's name
                // keeps changing.
                if (ContainsKey(cachedKey))
                    base[cachedKey] = value;
                else
                    base[new DataMapping(key)] = value;
            }
        }

        new public bool ContainsKey(string key) => base.ContainsKey(GetCachedKey(key));
        new public bool TryGetValue(string key, out object value) => base.TryGetValue(GetCachedKey(key), out value);
    }
}
