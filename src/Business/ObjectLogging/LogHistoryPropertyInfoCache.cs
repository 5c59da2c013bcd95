/*
 * Builds, once per type, the array of registered properties whose changes are logged, and caches
 * it in a static dictionary so later calls return the same array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalreZa.Business.FieldManager;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Business.ObjectLogging
{
    internal static class LogHistoryPropertyInfoCache
    {
        private static readonly Dictionary<Type, LogHistoryPropertyInfo[]> _typeCache = new Dictionary<Type, LogHistoryPropertyInfo[]>();

        public static LogHistoryPropertyInfo[] GetLoggedProperties(Type type)
        {
            LogHistoryPropertyInfo[] result = null;
            // The lock covers lookup and build together, because Dictionary is not safe for
            // concurrent writes.
            lock (_typeCache)
            {
                if (!_typeCache.TryGetValue(type, out result))
                {
                    var properties = FieldDataManager.GetRegisteredProperties(type);
                    var keyProps = properties.Where(i => i.GetMetadata<PropertyMetadata.Key>()?.IsKey ?? false);
                    // A key property is passed on only when exactly one property is marked as key;
                    // none or several give null.
                    var keyProperty = keyProps.Count() == 1 ? keyProps.First() : null;
                    
                    // A property is kept if it has LogHistory metadata or its type implements
                    // ILogChange.
                    _typeCache[type] = result =
                        properties
                            .Select(i => (i, i.GetMetadata<LogHistory>()))
                            .Where(i => i.Item2 != null || typeof(ILogChange).IsAssignableFrom(i.Item1.Type))
                            .Select(i => new LogHistoryPropertyInfo(i.Item1, i.Item2, keyProperty)).ToArray();
                }
            }
            return result;
        }
    }
}
