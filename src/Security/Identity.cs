/*
 * Holds a session identity, either built by the data portal from login criteria or filled directly
 * from an IdentityData snapshot. A portal fetch packs the criteria and client details (IP, host
 * name, system info) into IdentityParams. It passes them to the registered IIdentityFetcher inside
 * a transaction scope and copies the returned IdentityData into private fields. When the portal
 * call completes, a registered IPostAuthenticator receives the identity. OnGetState and OnSetState
 * carry all eight fields across mobile serialization, and the nested Criteria class is the request
 * sent through the portal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Data;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Services;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;

namespace JalreZa.Security
{
    [Serializable]
    public sealed class Identity : MobileObject, ISessionIdentity, IDataPortalTarget
    {
        /// <summary>
        /// Name returns this text while no session ID has been loaded.
        /// </summary>
        public const string Unknown = "UnknownIdentity";
        private bool _isAuthenticated = false;
        /// <summary>
        /// int.MinValue marks an ID that was never loaded; an identity from UnauthenticatedIdentity
        /// keeps these defaults.
        /// </summary>
        private int _idUser = int.MinValue;
        private int _idSession = int.MinValue;
        private int _idOwner = int.MinValue;
        private int _idBranch = int.MinValue;
        private int _idStock = int.MinValue;
        private string _userName = string.Empty;
        /// <summary>
        /// Stays null until Fetch or deserialization supplies a map, and both GetCustomData methods
        /// handle the null case.
        /// </summary>
        private ParameterMap _customData = null;

        public string AuthenticationType => "Avalanche";
        public bool IsAuthenticated => _isAuthenticated;
        public int IDUser => _idUser;
        public int IDSession => _idSession;
        /// <summary>
        /// Owner, branch and stock can be changed after loading; user and session IDs are set only
        /// by Fetch or OnSetState.
        /// </summary>
        public int IDOwner
        {
            get => _idOwner;
            set => _idOwner = value;
        }

        public int IDBranch
        {
            get => _idBranch;
            set => _idBranch = value;
        }

        public int IDStock
        {
            get => _idStock;
            set => _idStock = value;
        }

        /// <summary>
        /// Falls back in order: Unknown when no session is loaded, then the session ID as text when
        /// the user name is null or empty. For example, session 42 with no name gives "42".
        /// </summary>
        public string Name
        {
            get
            {
                if (_idSession == int.MinValue)
                    return Unknown;

                if (string.IsNullOrEmpty(_userName))
                    return _idSession.ToString();

                return _userName;
            }
        }

        public bool CanChangeBranch => true;
        public bool CanChangeStock => true;

        /// <summary>
        /// Converts every value to a string with the invariant culture. A null map yields an empty
        /// sequence rather than null.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetCustomData()
        {
            return _customData?.Select(kvp =>
            {
                return new KeyValuePair<string, string>(kvp.Key, Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));
            }) ?? Enumerable.Empty<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// A missing map or key returns the EmptyValues entry for T. Otherwise Convert.ChangeType
        /// converts the stored value and throws if it cannot become T.
        /// </summary>
        public T GetCustomData<T>(string name)
        {
            if (_customData == null || !_customData.TryGetValue(name, out object value))
                return EmptyValues.Get<T>();

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The keys written here must match the names that OnSetState reads back.
        /// </summary>
        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);

            info.AddValue("_isAuthenticated", _isAuthenticated);
            info.AddValue("_idUser", _idUser);
            info.AddValue("_idSession", _idSession);
            info.AddValue("_idOwner", _idOwner);
            info.AddValue("_idBranch", _idBranch);
            info.AddValue("_idStock", _idStock);
            info.AddValue("_userName", _userName);
            info.AddValue("_customData", _customData);
        }

        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);

            // Each field is restored only if its key is present, so a missing key keeps the
            // default (int.MinValue, empty name or null map).
            var nameSet = info.GetNameSet();

            if (nameSet.Contains("_isAuthenticated"))
                _isAuthenticated = info.GetValue<bool>("_isAuthenticated");

            if (nameSet.Contains("_idUser"))
                _idUser = info.GetValue<int>("_idUser");

            if (nameSet.Contains("_idSession"))
                _idSession = info.GetValue<int>("_idSession");

            if (nameSet.Contains("_idOwner"))
                _idOwner = info.GetValue<int>("_idOwner");

            if (nameSet.Contains("_idBranch"))
                _idBranch = info.GetValue<int>("_idBranch");

            if (nameSet.Contains("_idStock"))
                _idStock = info.GetValue<int>("_idStock");

            if (nameSet.Contains("_userName"))
                _userName = info.GetValue<string>("_userName");

            if (nameSet.Contains("_customData"))
                _customData = info.GetValue<ParameterMap>("_customData");
        }

        /// <summary>
        /// Returns a new instance with all defaults: not authenticated, IDs at int.MinValue, and
        /// Name returning Unknown.
        /// </summary>
        internal static Identity UnauthenticatedIdentity()
        {
            return new Identity();
        }

        /// <summary>
        /// The user name and password become a LOGIN criteria, which the portal delivers to
        /// DataPortalFetch.
        /// </summary>
        internal static Identity Get(string username, string password, int idBranch = int.MinValue)
        {
            return DataPortal.Fetch<Identity>(new Criteria(username, password, idBranch));
        }

        internal static Task<Identity> GetAsync(IdentityType identityType, string firstParam, string secondParam, int idBranch = int.MinValue)
        {
            return DataPortal.FetchAsync<Identity>(new Criteria(identityType, firstParam, secondParam, idBranch));
        }

        internal static Identity Get(IdentityType identityType, string firstParam, string secondParam, int idBranch = int.MinValue)
        {
            return DataPortal.Fetch<Identity>(new Criteria(identityType, firstParam, secondParam, idBranch));
        }

        /// <summary>
        /// Builds the identity locally from data already fetched. This path skips the data portal,
        /// so the post-authenticator is not called.
        /// </summary>
        internal static Identity Get(IdentityData identityData)
        {
            return new Identity(identityData);
        }

        private Identity()
        {
        }

        private Identity(IdentityData identityData)
        {
            Fetch(identityData);
        }

        private Identity(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private void Fetch(Criteria criteria)
        {
            // Client info is optional: when no ISessionClientInfo is registered, the IP, host name
            // and system info are sent as empty strings.
            var clientInfo = ServiceProvider.GetService<ISessionClientInfo>();
            var fetcher = ServiceProvider.GetService<IIdentityFetcher>();

            var identityParams = new IdentityParams
            {
                IdentityType = criteria.IdentityType,
                FirstParam = criteria.FirstParam,
                SecondParam = criteria.SecondParam,
                IDBranch = criteria.IDBranch,
                IP = clientInfo?.GetIPAddress() ?? string.Empty,
                HostName = clientInfo?.GetHostName() ?? string.Empty,
                SystemInfo = clientInfo?.GetSystemInfo() ?? string.Empty,
            };

            // The fetcher decides authentication, and its result overwrites every field of this
            // instance.
            IdentityData identityData = fetcher.Fetch(identityParams);
            Fetch(identityData);
        }

        private void Fetch(IdentityData identityData)
        {
            _isAuthenticated = identityData.IsAuthenticated;
            _idUser = identityData.IDUser;
            _idSession = identityData.IDSession;
            _idOwner = identityData.IDOwner;
            _idBranch = identityData.IDBranch;
            _idStock = identityData.IDStock;
            _userName = identityData.UserName;
            _customData = identityData.CustomData;
        }

        private void DataPortalFetch(Criteria criteria)
        {
            // Complete is called only after Fetch returns normally; an exception leaves the using
            // block first.
            using (var transactionScope = ServiceProvider.GetService<ITransactionScopeFactory>().Create())
            {
                Fetch(criteria);
                transactionScope.Complete();
            }         
        }

        /// <summary>
        /// The post-authenticator is optional; when one is registered it receives this identity
        /// after the portal invocation completes.
        /// </summary>
        private void OnDataPortalInvokeComplete()
        {
            var authenticator = ServiceProvider.GetService<IPostAuthenticator>();

            if (authenticator != null)
                authenticator.PostAuthenticate(this);           
        }

        /// <summary>
        /// Only Fetch and OnInvokeComplete do anything; the other portal operations and events are
        /// empty.
        /// </summary>
        void IDataPortalTarget.Create(object criteria)
        {          
        }

        void IDataPortalTarget.Fetch(object criteria)
        {
            DataPortalFetch((Criteria)criteria);
        }

        void IDataPortalTarget.Update()
        {
        }

        void IDataPortalTarget.Delete(object criteria)
        {
        }

        void IDataPortalTarget.DeleteSelf()
        {
        }

        void IDataPortalTarget.Execute(object criteria)
        {
        }

        void IDataPortalTarget.OnInvoke(DataPortalEventArgs e)
        {
        }

        void IDataPortalTarget.OnInvokeComplete(DataPortalEventArgs e)
        {
            OnDataPortalInvokeComplete();
        }

        void IDataPortalTarget.OnException(DataPortalEventArgs e, Exception ex)
        {
        }

        /// <summary>
        /// The serializable request passed to DataPortal; its values are stored through registered
        /// properties so the portal can carry them.
        /// </summary>
        [Serializable]
        private sealed class Criteria : CriteriaBase<Criteria>
        {
            private static IPropertyInfo<IdentityType> IdentityTypeProperty =
                RegisterProperty<IdentityType>(p => p.IdentityType);

            public IdentityType IdentityType
            {
                get => ReadProperty<IdentityType>(IdentityTypeProperty);
                private set => LoadProperty<IdentityType>(IdentityTypeProperty, value);
            }

            private static IPropertyInfo<string> FirstParamProperty =
                RegisterProperty<string>(p => p.FirstParam);

            public string FirstParam
            {
                get => ReadProperty<string>(FirstParamProperty);
                private set => LoadProperty<string>(FirstParamProperty, value);
            }

            private static IPropertyInfo<string> SecondParamProperty =
                RegisterProperty<string>(p => p.SecondParam);

            public string SecondParam
            {
                get => ReadProperty<string>(SecondParamProperty);
                private set => LoadProperty<string>(SecondParamProperty, value);
            }

            private static IPropertyInfo<int> IDBranchProperty =
                RegisterProperty<int>(p => p.IDBranch);

            public int IDBranch
            {
                get => ReadProperty<int>(IDBranchProperty);
                private set => LoadProperty<int>(IDBranchProperty, value);
            }

            /// <summary>
            /// LOGIN shortcut: FirstParam holds the user name and SecondParam the password.
            /// </summary>
            public Criteria(string userName, string password, int idBranch = int.MinValue)
            {
                this.IdentityType = IdentityType.LOGIN;
                this.FirstParam = userName;
                this.SecondParam = password;
                this.IDBranch = idBranch;
            }

            /// <summary>
            /// Used by the IdentityType overloads of Get and GetAsync. idBranch stays int.MinValue
            /// when it is not given.
            /// </summary>
            public Criteria(IdentityType identityType, string firstParam, string secondParam, int idBranch = int.MinValue)
            {
                this.IdentityType = identityType;
                this.FirstParam = firstParam;
                this.SecondParam = secondParam;
                this.IDBranch = idBranch;
            }

            private Criteria(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }
    }
}
