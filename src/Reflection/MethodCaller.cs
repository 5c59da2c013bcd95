using System;
using System.Collections.Generic;
using System.Reflection;
using JalreZa.Properties;

namespace JalreZa.Reflection
{
    /// <summary>
    /// Creates objects and reads or writes their members by name, caching the member handles per
    /// type.
    /// </summary>
    internal static class MethodCaller
    {
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        private static readonly Dictionary<MethodCacheKey, DynamicMemberHandle> _memberCache = new Dictionary<MethodCacheKey, DynamicMemberHandle>();

        /// <summary>
        /// Uses the parameterless constructor, which may be private.
        /// </summary>
        public static object CreateInstance(Type objectType)
        {
            return Activator.CreateInstance(objectType, true);
        }

        public static object CallPropertyOrFieldGetter(object obj, string property)
        {
            var handle = GetMemberHandle(obj, property);
            if (handle.DynamicMemberGet == null)
                throw new NotSupportedException(Resources.MemberNotFoundException + " (get " + property + ")");
            return handle.DynamicMemberGet(obj);
        }

        public static void CallPropertyOrFieldSetter(object obj, string property, object value)
        {
            var handle = GetMemberHandle(obj, property);
            if (handle.DynamicMemberSet == null)
                throw new NotSupportedException(Resources.MemberNotFoundException + " (set " + property + ")");
            handle.DynamicMemberSet(obj, value);
        }

        /// <summary>
        /// A property is preferred over a field of the same name; a name that is neither throws.
        /// </summary>
        private static DynamicMemberHandle GetMemberHandle(object obj, string memberName)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            var objectType = obj.GetType();
            var key = new MethodCacheKey(objectType.AssemblyQualifiedName, memberName, Type.EmptyTypes);
            lock (_memberCache)
            {
                if (!_memberCache.TryGetValue(key, out var handle))
                {
                    var property = FindProperty(objectType, memberName);
                    if (property != null)
                        handle = new DynamicMemberHandle(property);
                    else
                    {
                        var field = objectType.GetField(memberName, MemberFlags)
                            ?? throw new MissingMemberException(Resources.MemberNotFoundException + " (" + objectType.Name + "." + memberName + ")");
                        handle = new DynamicMemberHandle(field);
                    }
                    _memberCache.Add(key, handle);
                }
                return handle;
            }
        }

        /// <summary>
        /// Walks from the runtime type to its bases, so a property hidden or overridden in a
        /// derived type is taken from the most derived declaration.
        /// </summary>
        private static PropertyInfo FindProperty(Type objectType, string memberName)
        {
            for (var type = objectType; type != null; type = type.BaseType)
            {
                var property = type.GetProperty(memberName, MemberFlags | BindingFlags.DeclaredOnly);
                if (property != null)
                    return property;
            }
            return null;
        }
    }
}
