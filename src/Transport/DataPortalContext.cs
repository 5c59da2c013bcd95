/*
 * Holds the caller's principal, a remote-portal flag and the names of the current and UI cultures.
 * It carries them through serialization by writing each field into the SerializationInfo and
 * reading it back by the same key. The values are set at construction and are exposed only through
 * read-only properties.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Security;
using JalreZa.Serialization;

namespace JalreZa.Transport
{
    /// <summary>
    /// What the client sends with each data portal call: its user, whether the server is remote,
    /// and its cultures.
    /// </summary>
    [Serializable]
    public sealed class DataPortalContext : MobileObject
    {
        private static readonly Type _principalType = typeof(IDefaultPrincipal);

        private IDefaultPrincipal _principal;
        private bool _isRemotePortal;
        private string _clientCulture;
        private string _clientUICulture;

        /// <summary>
        /// Takes the cultures of the calling thread.
        /// </summary>
        public DataPortalContext(IDefaultPrincipal principal, bool isRemotePortal)
        {
            _principal = principal;
            _isRemotePortal = isRemotePortal;
            _clientCulture = CultureInfo.CurrentCulture.Name;
            _clientUICulture = CultureInfo.CurrentUICulture.Name;
        }

        /// <summary>
        /// Only forwards to the base. It can be private because MobileFormatter's constructor
        /// lookup includes non-public constructors.
        /// </summary>
        private DataPortalContext(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public IDefaultPrincipal Principal => _principal;

        public bool IsRemotePortal => _isRemotePortal;

        public string ClientCulture => _clientCulture;

        public string ClientUICulture => _clientUICulture;

        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);
            // Keys must match those read in OnSetState exactly; SerializationInfo looks values up
            // by name, so the order of the AddValue calls doesn't matter.
            info.AddValue("_principal", _principal);
            info.AddValue("_isRemotePortal", _isRemotePortal);
            info.AddValue("_clientCulture", _clientCulture);
            info.AddValue("_clientUICulture", _clientUICulture);
        }

        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);
            _principal = (IDefaultPrincipal)info.GetValue("_principal", _principalType);
            _isRemotePortal = info.GetBoolean("_isRemotePortal");
            _clientCulture = info.GetValue<string>("_clientCulture");
            _clientUICulture = info.GetValue<string>("_clientUICulture");
        }
    }
}
