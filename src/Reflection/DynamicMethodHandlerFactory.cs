using System.Reflection;

namespace JalreZa.Reflection
{
    /// <summary>
    /// Builds the get and set delegates of a property or field. A property without a getter or
    /// setter gets a null delegate for it.
    /// </summary>
    internal static class DynamicMethodHandlerFactory
    {
        public static DynamicMemberGetDelegate CreatePropertyGetter(PropertyInfo property)
        {
            return property.GetGetMethod(true) == null ? null : target => property.GetValue(target);
        }

        public static DynamicMemberSetDelegate CreatePropertySetter(PropertyInfo property)
        {
            return property.GetSetMethod(true) == null ? null : (target, arg) => property.SetValue(target, arg);
        }

        public static DynamicMemberGetDelegate CreateFieldGetter(FieldInfo field)
        {
            return target => field.GetValue(target);
        }

        public static DynamicMemberSetDelegate CreateFieldSetter(FieldInfo field)
        {
            return (target, arg) => field.SetValue(target, arg);
        }
    }
}
