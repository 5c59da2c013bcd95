/*
 * Serializable code and name of a form for exception reports. Get stores both values unchanged,
 * nulls included, and Empty returns an instance with neither loaded.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using System;

namespace JalreZa.ExceptionReporting
{
    [Serializable]
    public sealed class FormInfo : ManagedObjectBase<FormInfo>
    {
        private static readonly IPropertyInfo<string> CodeProperty = RegisterProperty(p => p.Code);
        public string Code
        {
            get { return this.ReadProperty(CodeProperty); }
            private set { LoadProperty(CodeProperty, value); }
        }

        private static readonly IPropertyInfo<string> NameProperty = RegisterProperty(p => p.Name);
        public string Name
        {
            get { return this.ReadProperty(NameProperty); }
            private set { LoadProperty(NameProperty, value); }
        }

        /// <summary>
        /// Neither property is loaded, so both read back whatever the managed-object base gives
        /// unloaded properties.
        /// </summary>
        public static FormInfo Empty()
        {
            return new FormInfo();
        }

        public static FormInfo Get(string code, string name)
        {
            return new FormInfo()
            {
                Code = code,
                Name = name
            };
        }

        /// <summary>
        /// Private, so instances come only from Empty, Get or deserialization.
        /// </summary>
        private FormInfo() { }

        /// <summary>
        /// Deserialization constructor; the base restores the registered property values.
        /// </summary>
        private FormInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
