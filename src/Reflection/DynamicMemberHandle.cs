/*
 * Holds a member's name and type together with get and set delegates built by
 * DynamicMethodHandlerFactory, so a property or a field can be read and written through one shape.
 */
using System;
using System.Reflection;

namespace JalreZa.Reflection
{
    internal class DynamicMemberHandle
    {
        /// <summary>
        /// Values are assigned only here, and both the property and the field constructors route
        /// through this one; the private setters keep a handle unchanged after construction.
        /// </summary>
        public DynamicMemberHandle(string memberName, Type memberType, DynamicMemberGetDelegate dynamicMemberGet, DynamicMemberSetDelegate dynamicMemberSet)
        {
            MemberName = memberName;
            MemberType = memberType;
            DynamicMemberGet = dynamicMemberGet;
            DynamicMemberSet = dynamicMemberSet;
        }

        public DynamicMemberHandle(PropertyInfo info) : this(info.Name, info.PropertyType, DynamicMethodHandlerFactory.CreatePropertyGetter(info), DynamicMethodHandlerFactory.CreatePropertySetter(info))
        {}

        public DynamicMemberHandle(FieldInfo info) : this(info.Name, info.FieldType, DynamicMethodHandlerFactory.CreateFieldGetter(info), DynamicMethodHandlerFactory.CreateFieldSetter(info))
        {}

        public string MemberName { get; private set; }
        public Type MemberType { get; private set; }
        public DynamicMemberGetDelegate DynamicMemberGet { get; private set; }
        public DynamicMemberSetDelegate DynamicMemberSet { get; private set; }
    }
}
