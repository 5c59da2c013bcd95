/*
 * Serializable record of the running application's code, name and version for exception reports.
 * Get reads the three values from configuration under ApplicationCode, ApplicationName and
 * ApplicationVersion. Empty returns an instance with none of them loaded. Values are held in
 * registered managed properties and can be set only inside this class, through these factories or
 * through deserialization.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using System;

namespace JalreZa.ExceptionReporting
{
    [Serializable]
    public sealed class ApplicationInfo : ManagedObjectBase<ApplicationInfo>
    {
        /// <summary>
        /// Each static registration identifies one property; ReadProperty and LoadProperty keep its
        /// value in the managed-object base.
        /// </summary>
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

        private static readonly IPropertyInfo<string> VersionProperty = RegisterProperty(p => p.Version);
        public string Version
        {
            get { return this.ReadProperty(VersionProperty); }
            private set { LoadProperty(VersionProperty, value); }
        }

        public static ApplicationInfo Empty()
        {
            return new ApplicationInfo();
        }

        public static ApplicationInfo Get()
        {
            return new ApplicationInfo()
            {
                Code = ApplicationContext.ConfigurationManager.GetValue<string>("ApplicationCode"),
                Name = ApplicationContext.ConfigurationManager.GetValue<string>("ApplicationName"),
                Version = ApplicationContext.ConfigurationManager.GetValue<string>("ApplicationVersion")
            };
        }

        /// <summary>
        /// Private, so instances come only from Empty, Get or deserialization.
        /// </summary>
        private ApplicationInfo() { }

        /// <summary>
        /// Deserialization constructor; the base restores the registered property values from info.
        /// </summary>
        private ApplicationInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
