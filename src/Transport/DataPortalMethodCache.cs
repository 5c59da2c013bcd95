/*
 * Caches one DataPortalMethodInfo per business type and operation, so the attribute reflection in
 * its constructor runs once per key rather than on every call. The key combines the type's full
 * name, the operation's name and an empty parameter-type list.
 */
using System;
using System.Collections.Generic;
using JalreZa.Reflection;

namespace JalreZa.Transport
{
    internal static class DataPortalMethodCache
    {
        private static Dictionary<MethodCacheKey, DataPortalMethodInfo> _cache = new Dictionary<MethodCacheKey, DataPortalMethodInfo>();

        public static DataPortalMethodInfo GetMethodInfo(Type objectType, DataPortalOperation operation)
        {
            MethodCacheKey key = new MethodCacheKey(
                objectType.FullName, 
                operation.ToString(),
                new Type[0]);

            DataPortalMethodInfo dataPortalMethodInfo = null;
            // Lookup and insert happen under one lock on the dictionary. Without it, two threads
            // could both miss, and the second Add would throw on the duplicate key.
            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out dataPortalMethodInfo))
                {
                    dataPortalMethodInfo = new DataPortalMethodInfo(objectType, operation);
                    _cache.Add(key, dataPortalMethodInfo);
                }
            }
            return dataPortalMethodInfo;
        }
    }
}
