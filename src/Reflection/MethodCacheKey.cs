/*
 * Serves as a dictionary key compared by value: two keys are equal when the type name, member name
 * and parameter types, in order, all match, so keys built separately find the same entry.
 */
using System;
using System.Linq;

namespace JalreZa.Reflection
{
    /// <summary>
    /// Dictionary key made of a type name, a member name and parameter types, compared by value.
    /// </summary>
    internal sealed class MethodCacheKey
    {
        public string TypeName { get; private set; }
        public string MethodName { get; private set; }
        public Type[] ParamTypes { get; private set; }

        public MethodCacheKey(string typeName, string methodName, Type[] paramTypes)
        {
            TypeName = typeName;
            MethodName = methodName;
            ParamTypes = paramTypes;
        }

        public override bool Equals(object obj)
        {
            return obj is MethodCacheKey key
                && key.TypeName == TypeName
                && key.MethodName == MethodName
                && key.ParamTypes.SequenceEqual(ParamTypes);
        }

        public override int GetHashCode()
        {
            // Only the parameter count is hashed, not the types, so keys that differ only in
            // parameter types share a hash and are told apart by Equals.
            return HashCode.Combine(TypeName, MethodName, ParamTypes.Length);
        }
    }
}
