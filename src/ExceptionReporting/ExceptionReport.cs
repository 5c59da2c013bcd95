/*
 * Serializable container that bundles one exception with the identity, form and application
 * context in which it occurred, stamped with its creation time. Get is the only factory, and it
 * takes ready-built parts, so callers first build them with the part types' own Get or Empty
 * methods. Each part is held as a registered managed property, set once here and read-only
 * afterwards.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using System;

namespace JalreZa.ExceptionReporting
{
    [Serializable]
    public sealed class ExceptionReport : ManagedObjectBase<ExceptionReport>
    {
        /// <summary>
        /// Set from DateTime.Now, the local clock of the machine that builds the report, not UTC.
        /// </summary>
        private static readonly IPropertyInfo<DateTime> CreateTimeProperty = RegisterProperty(p => p.CreateTime);
        public DateTime CreateTime
        {
            get { return this.ReadProperty(CreateTimeProperty); }
            private set { LoadProperty(CreateTimeProperty, value); }
        }

        private static readonly IPropertyInfo<ExceptionInfo> ExceptionInfoProperty = RegisterProperty(p => p.ExceptionInfo);
        public ExceptionInfo ExceptionInfo
        {
            get { return this.ReadProperty(ExceptionInfoProperty); }
            private set { LoadProperty(ExceptionInfoProperty, value); }
        }

        private static readonly IPropertyInfo<IdentityInfo> IdentityInfoProperty = RegisterProperty(p => p.IdentityInfo);
        public IdentityInfo IdentityInfo
        {
            get { return this.ReadProperty(IdentityInfoProperty); }
            private set { LoadProperty(IdentityInfoProperty, value); }
        }

        private static readonly IPropertyInfo<FormInfo> FormInfoProperty = RegisterProperty(p => p.FormInfo);
        public FormInfo FormInfo
        {
            get { return this.ReadProperty(FormInfoProperty); }
            private set { LoadProperty(FormInfoProperty, value); }
        }

        private static readonly IPropertyInfo<ApplicationInfo> ApplicationInfoProperty = RegisterProperty(p => p.ApplicationInfo);
        public ApplicationInfo ApplicationInfo
        {
            get { return this.ReadProperty(ApplicationInfoProperty); }
            private set { LoadProperty(ApplicationInfoProperty, value); }
        }

        /// <summary>
        /// Arguments are stored as given, so a null part stays null. The Empty factories of the
        /// part types give blank instances instead.
        /// </summary>
        public static ExceptionReport Get(ExceptionInfo exceptionInfo, IdentityInfo identityInfo, FormInfo formInfo, ApplicationInfo applicationInfo)
        {
            return new ExceptionReport()
            {
                CreateTime = DateTime.Now,
                ExceptionInfo = exceptionInfo,
                IdentityInfo = identityInfo,
                FormInfo = formInfo,
                ApplicationInfo = applicationInfo,
            };
        }

        /// <summary>
        /// Private, so reports come only from Get or deserialization.
        /// </summary>
        private ExceptionReport() { }

        /// <summary>
        /// Deserialization constructor; the base restores the registered property values.
        /// </summary>
        private ExceptionReport(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
