/*
 * Reads a business type's DataPortalAttribute key and whether the given operation is allowed to
 * run locally; both values are computed once in the constructor and then only read.
 */
using System;
using System.Linq;
using System.Reflection;

namespace JalreZa.Transport
{
    internal sealed class DataPortalMethodInfo
    {
        public string DataPortalKey { get; private set; }

        public bool IsRunLocal { get; private set; }

        public DataPortalMethodInfo(Type objectType, DataPortalOperation operation)
        {
            DataPortalKey = GetDataPortalKey(objectType);
            IsRunLocal = GetIsRunLocal(objectType, operation);
        }

        private static string GetDataPortalKey(Type objectType)
        {
            // Attributes inherited from base classes count here; a type with no
            // DataPortalAttribute gets string.Empty as its key.
            return (objectType.GetCustomAttribute(typeof(DataPortalAttribute), true) as DataPortalAttribute)?.Key ?? string.Empty;
        }

        private static bool GetIsRunLocal(Type objectType, DataPortalOperation operation)
        {
            // True when any RunLocalAttribute on the type names this operation: a class marked
            // RunLocal(Create) yields true for Create and false for Fetch.
            return objectType.GetCustomAttributes(typeof(RunLocalAttribute)).Cast<RunLocalAttribute>().
                FirstOrDefault((i) => i.Operation == operation) != null;
        }
    }
}
