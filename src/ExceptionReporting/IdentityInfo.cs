/*
 * Serializable copy of a session identity for exception reports: user, session, owner, branch and
 * stock IDs plus authentication type and name. Both Get overloads fill the same seven properties,
 * one from an ISessionIdentity and one from separate values. Empty leaves all of them unloaded.
 * Only ints and strings are copied, so the record stays fixed when the live identity later
 * changes.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Security;
using System;

namespace JalreZa.ExceptionReporting
{
    [Serializable]
    public sealed class IdentityInfo : ManagedObjectBase<IdentityInfo>
    {
        private static readonly IPropertyInfo<int> IDUserProperty = RegisterProperty(p => p.IDUser);
        public int IDUser
        {
            get { return this.ReadProperty(IDUserProperty); }
            private set { LoadProperty(IDUserProperty, value); }
        }

        private static readonly IPropertyInfo<int> IDSessionProperty = RegisterProperty(p => p.IDSession);
        public int IDSession
        {
            get { return this.ReadProperty(IDSessionProperty); }
            private set { LoadProperty(IDSessionProperty, value); }
        }

        private static readonly IPropertyInfo<int> IDOwnerProperty = RegisterProperty(p => p.IDOwner);
        public int IDOwner
        {
            get { return this.ReadProperty(IDOwnerProperty); }
            private set { LoadProperty(IDOwnerProperty, value); }
        }

        private static readonly IPropertyInfo<int> IDBranchProperty = RegisterProperty(p => p.IDBranch);
        public int IDBranch
        {
            get { return this.ReadProperty(IDBranchProperty); }
            private set { LoadProperty(IDBranchProperty, value); }
        }

        private static readonly IPropertyInfo<int> IDStockProperty = RegisterProperty(p => p.IDStock);
        public int IDStock
        {
            get { return this.ReadProperty(IDStockProperty); }
            private set { LoadProperty(IDStockProperty, value); }
        }

        private static readonly IPropertyInfo<string> AuthenticationTypeProperty = RegisterProperty(p => p.AuthenticationType);
        public string AuthenticationType
        {
            get { return this.ReadProperty(AuthenticationTypeProperty); }
            private set { LoadProperty(AuthenticationTypeProperty, value); }
        }

        private static readonly IPropertyInfo<string> NameProperty = RegisterProperty(p => p.Name);
        public string Name
        {
            get { return this.ReadProperty(NameProperty); }
            private set { LoadProperty(NameProperty, value); }
        }

        /// <summary>
        /// No property is loaded, so each reads back whatever the managed-object base gives
        /// unloaded properties.
        /// </summary>
        public static IdentityInfo Empty()
        {
            return new IdentityInfo();
        }

        /// <summary>
        /// Copies each member once at call time. A null identity throws NullReferenceException on
        /// the first member read.
        /// </summary>
        public static IdentityInfo Get(ISessionIdentity identity)
        {
            return new IdentityInfo()
            {
                IDUser = identity.IDUser,
                IDSession = identity.IDSession,
                IDOwner = identity.IDOwner,
                IDBranch = identity.IDBranch,
                IDStock = identity.IDStock,
                AuthenticationType = identity.AuthenticationType,
                Name = identity.Name
            };
        }

        /// <summary>
        /// Same result without an ISessionIdentity object. Values are stored without checks, so
        /// zero IDs or null strings stay as given.
        /// </summary>
        public static IdentityInfo Get(int idUser, int idSession, int idOwner, int idBranch, int idStock, string authenticationType, string name)
        {
            return new IdentityInfo()
            {
                IDUser = idUser,
                IDSession = idSession,
                IDOwner = idOwner,
                IDBranch = idBranch,
                IDStock = idStock,
                AuthenticationType = authenticationType,
                Name = name
            };
        }

        /// <summary>
        /// Private, so instances come only from Empty, Get or deserialization.
        /// </summary>
        private IdentityInfo() { }

        /// <summary>
        /// Deserialization constructor; the base restores the registered property values.
        /// </summary>
        private IdentityInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
