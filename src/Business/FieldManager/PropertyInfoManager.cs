using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalreZa.Properties;

namespace JalreZa.Business.FieldManager
{
    /// <summary>
    /// Keeps the properties registered for each type, keyed by the type that declares them.
    /// </summary>
    internal static class PropertyInfoManager
    {
        private static readonly Dictionary<Type, PropertyInfoList> _propertyInfoCache = new Dictionary<Type, PropertyInfoList>();

        /// <summary>
        /// Adds the property to its type's list. A list already in use by a field manager is locked
        /// and refuses further registrations.
        /// </summary>
        public static P RegisterProperty<P>(Type objectType, P info) where P : IPropertyInfo
        {
            var list = GetList(objectType);
            lock (list)
            {
                if (list.IsLocked)
                    throw new InvalidOperationException(Resources.PropertyRegisterNotAllowed + " (" + objectType.Name + "." + info.Name + ")");
                list.Add(info);
            }
            return info;
        }

        /// <summary>
        /// Returns the properties declared by exactly this type, after its static registrations
        /// have run.
        /// </summary>
        public static PropertyInfoList GetRegisteredProperties(Type objectType)
        {
            RuntimeHelpers.RunClassConstructor(objectType.TypeHandle);
            return GetList(objectType);
        }

        private static PropertyInfoList GetList(Type objectType)
        {
            lock (_propertyInfoCache)
            {
                if (!_propertyInfoCache.TryGetValue(objectType, out var list))
                    _propertyInfoCache.Add(objectType, list = new PropertyInfoList());
                return list;
            }
        }
    }
}
