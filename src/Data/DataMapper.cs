/*
 * Builds the DataMapping lists that say which properties of a persistable object or list take part
 * in a fetch, insert or update. GetMap copies property values into a DataMap for the data layer,
 * and SetMap writes the map's values back onto the object. Mapping arrays are cached by object
 * type, persistence metadata type and skipBaseTypes flag in one shared dictionary guarded by a
 * lock. The same array instance is handed to every caller.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using System;
using System.Collections.Generic;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Data
{
    public static class DataMapper
    {
        static Type _iBusinessObjectType = typeof(IBusinessObject);

        static Type _fetchType = typeof(PropertyMetadata.Fetch);
        static Type _insertType = typeof(PropertyMetadata.Insert);
        static Type _updateType = typeof(PropertyMetadata.Update);

        static Dictionary<ValueTuple<Type, Type, bool>, DataMapping[]> _cache = new Dictionary<ValueTuple<Type, Type, bool>, DataMapping[]>();

        public static DataMapping[] GetMappings<T>(IPersistableObject obj) where T : PropertyMetadata.Persistence
        {
            return GetMappings<T>(obj, false);
        }

        public static DataMapping[] GetMappings<T, TObject>(IPersistableObject obj) where T : PropertyMetadata.Persistence where TObject : IPersistableObject
        {
            return GetMappings<T>(obj, true, typeof(TObject));
        }

        /// <summary>
        /// With skipBaseTypes true, properties come from the registry for currentType (or the
        /// object's type when it is null) instead of from the object's managed properties. The flag
        /// is part of the cache key, so the two kinds of list are cached separately.
        /// </summary>
        public static DataMapping[] GetMappings<T>(IPersistableObject obj, bool skipBaseTypes, Type currentType = null) where T : PropertyMetadata.Persistence
        {
            Type objType = skipBaseTypes ? (currentType ?? obj.GetType()) : obj.GetType();

            var key = (objType, typeof(T), skipBaseTypes);
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out DataMapping[] mappings))
                    return mappings;
            }

            // The lock is not held while building, so two threads that miss on the same key may
            // both build a list. The last one stored wins.
            var result = GetMappings<T>(skipBaseTypes ? PropertyInfoManager.GetRegisteredProperties(objType).ToArray() : obj.GetManagedProperties());
            lock (_cache)
            {
                _cache[key] = result;
            }

            return result;
        }

        public static DataMapping[] GetMappings<T>(IPersistableList obj) where T : PropertyMetadata.Persistence
        {
            var key = (obj.GetType(), typeof(T), false);
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out DataMapping[] mappings))
                    return mappings;
            }

            var result = GetMappings<T>(obj.GetItemManagedProperties());
            lock (_cache)
            {
                _cache[key] = result;
            }
            return result;
        }

        public static DataMapping[] GetMappings<T>(params IPropertyInfo[] properties) where T : PropertyMetadata.Persistence
        {
            List<DataMapping> mappings = new List<DataMapping>();

            foreach (var pinfo in properties)
            {
                // Properties whose type is assignable to IBusinessObject get no mapping at all.
                if (_iBusinessObjectType.IsAssignableFrom(pinfo.Type))
                    continue;

                // Without metadata of type T on the property, the Default instance for Fetch,
                // Insert or Update is used.
                var metadata = (PropertyMetadata.Persistence)pinfo.GetMetadata<T>() ?? GetDefaultMetadata<T>();

                if (!metadata.Process)
                    continue;

                mappings.Add(new DataMapping(pinfo, metadata));
            }

            return mappings.ToArray();
        }

        private static PropertyMetadata.Persistence GetDefaultMetadata<T>() where T : PropertyMetadata.Persistence
        {
            Type type = typeof(T);
            if (type == _fetchType)
                return PropertyMetadata.Fetch.Default;

            if (type == _insertType)
                return PropertyMetadata.Insert.Default;

            if (type == _updateType)
                return PropertyMetadata.Update.Default;

            return null;
        }

        /// <summary>
        /// Builds the map to send for one operation. Mappings without a PropertyInfo are skipped. A
        /// non-input mapping is added with a null value. An input mapping reads the property and
        /// converts it with ConvertTarget into the data-layer form before the checks below.
        /// </summary>
        public static DataMap GetMap(IPersistableObject obj, DataMapping[] mappings)
        {
            var map = new DataMap(mappings.Length);

            foreach (var mapping in mappings)
            {
                var pinfo = mapping.PropertyInfo;

                if (pinfo == null)
                    continue;

                if (mapping.IsInput)
                {
                    var converter = mapping.Converter;
                    object value = obj.ReadProperty(pinfo);

                    if (converter != null)
                        value = converter.ConvertTarget(value);

                    // A value equal to the empty value registered for the property's type counts
                    // like null. Such a value is left out unless the mapping has an output, and
                    // then it is added as null so the slot still exists for the value read back.
                    if (value != null)
                    {
                        if (!EmptyValues.TryGet(pinfo.Type, out object empty) || !value.Equals(empty))
                        {
                            map.Add(mapping, value);
                            continue;
                        }
                    }

                    if (mapping.Output != null)
                        map.Add(mapping, null);
                }
                else
                    map.Add(mapping, null);
            }

            return map;
        }

        /// <summary>
        /// Reverse of GetMap: each value is converted with ConvertSource, null becomes the
        /// property's DefaultValue, and the result is loaded onto the object. Keys without a
        /// PropertyInfo, such as ones first added through the string indexer, are skipped. A string
        /// write to an existing key keeps the original key, so that value is loaded.
        /// </summary>
        public static void SetMap(IPersistableObject obj, DataMap map)
        {
            foreach (var element in map)
            {
                var mapping = element.Key;
                var pinfo = mapping.PropertyInfo;

                if (pinfo == null)
                    continue;

                var converter = mapping.Converter;
                object value = converter != null ? converter.ConvertSource(element.Value) : element.Value;
                if (value == null)
                    value = pinfo.DefaultValue;

                obj.LoadProperty(pinfo, value);
            }
        }
    }
}
