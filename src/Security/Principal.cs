/*
 * Mobile-serializable principal holding an ISessionIdentity, plus static helpers that log in and
 * out by replacing ApplicationContext.User. Every login first installs an unauthenticated
 * principal, so a failed attempt never leaves the previous user in place. Only a successful
 * identity is wrapped in a new Principal. Logout runs a command through the data portal; executing
 * that command also resets the user and notifies any registered IPostAuthenticator.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Serialization;
using JalreZa.Services;
using JalreZa.Transport.Client;

namespace JalreZa.Security
{
    [Serializable]
    public sealed class Principal : MobileObject, IDefaultPrincipal
    {
        private static readonly Type _iSessionIdentityType = typeof(ISessionIdentity);
        private ISessionIdentity _identity;

        public ISessionIdentity Identity => _identity;

        IIdentity IPrincipal.Identity => _identity;

        public bool IsInRole(string role)
        {
            // Only an IRoleIdentity carries a role, and it holds just one; the match is an exact,
            // case-sensitive string comparison.
            return _identity is IRoleIdentity ? role == ((IRoleIdentity)_identity).Role : false;
        }

        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);
            info.AddValue("_identity", _identity);
        }

        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);
            // State without an _identity entry leaves the identity null instead of throwing.
            if(info.GetNameSet().Contains("_identity"))
                _identity = (ISessionIdentity)info.GetValue("_identity", _iSessionIdentityType);
        }

        #region Static methods

        //Login
        public static bool Login(string username, string password, int idBranch = int.MinValue)
        {
            return Login(IdentityType.LOGIN, username, password, idBranch);
        }

        public static async Task<bool> LoginAsync(IdentityType identityType, string firstParam, string secondParam, int idBranch = int.MinValue)
        {
            // Unlike Login, this path does not check ApplicationContext.AuthenticationType before
            // fetching.
            SetToUnauthenticatedIdentity();
            Identity identity = await JalreZa.Security.Identity.GetAsync(identityType, firstParam, secondParam, idBranch);
            bool isAuthenticated = identity?.IsAuthenticated ?? false;
            if (isAuthenticated)
            {
                ApplicationContext.User = new Principal(identity);
            }
            return isAuthenticated;
        }

        public static bool Login(IdentityType identityType, string firstParam, string secondParam, int idBranch = int.MinValue)
        {
            SetToUnauthenticatedIdentity();
            // With any authentication type other than the one checked here, no fetch happens, the
            // result is false and the unauthenticated principal stays set.
            Identity identity = ApplicationContext.AuthenticationType != "Avalanche" ? null : JalreZa.Security.Identity.Get(identityType, firstParam, secondParam, idBranch);
            bool isAuthenticated = identity?.IsAuthenticated ?? false;
            if (isAuthenticated)
            {
                ApplicationContext.User = new Principal(identity);
            }
            return isAuthenticated;
        }

        //Logout
        public static void Logout()
        {
            // Only an authenticated user triggers the logout command, and ApplicationContext.User
            // must not be null here.
            if (ApplicationContext.User.Identity.IsAuthenticated)
            {
                LogoutCommand.Execute();
                // The user is reset here after the command returns, in addition to the reset
                // inside DataPortalExecute.
                SetToUnauthenticatedIdentity();
            }
        }

        public static async Task LogoutAsync()
        {
            if (ApplicationContext.User.Identity.IsAuthenticated)
            {
                await LogoutCommand.ExecuteAsync();
                SetToUnauthenticatedIdentity();
            }
        }

        //Set user
        public static void SetToAuthenticatedIdentity(IdentityData identityData)
        {
            if (identityData == null) throw new ArgumentNullException(nameof(identityData));
            // Outside "Avalanche" authentication the principal gets the unauthenticated identity.
            ApplicationContext.User = new Principal(ApplicationContext.AuthenticationType != "Avalanche" ? JalreZa.Security.Identity.UnauthenticatedIdentity() : JalreZa.Security.Identity.Get(identityData));
        }

        public static void SetToUnauthenticatedIdentity()
        {
            // An unauthenticated Principal rather than null keeps ApplicationContext.User.Identity
            // readable, which Logout and the service support classes depend on.
            ApplicationContext.User = UnauthenticatedPrincipal();
        }

        internal static Principal UnauthenticatedPrincipal()
        {
            return new Principal(JalreZa.Security.Identity.UnauthenticatedIdentity());
        }

        #endregion

        /// <summary>
        /// Private, so instances come only from the static helpers or from deserialization.
        /// </summary>
        private Principal(ISessionIdentity identity)
        {
            _identity = identity;
        }

        private Principal(SerializationInfo info, StreamingContext context) : base(info, context)
        {}

        [Serializable]
        private sealed class LogoutCommand : CommandBase<LogoutCommand>
        {
            private LogoutCommand() { }
            private LogoutCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

            public static void Execute()
            {
                DataPortal.Execute(new LogoutCommand());
            }

            public static Task ExecuteAsync()
            {
                return DataPortal.ExecuteAsync(new LogoutCommand());
            }

            /// <summary>
            /// Runs when the data portal executes the command: it clears the user there, then
            /// passes the now unauthenticated identity to the IPostAuthenticator if one is
            /// registered.
            /// </summary>
            protected override void DataPortalExecute()
            {
                SetToUnauthenticatedIdentity();
                ServiceProvider.GetService<IPostAuthenticator>()?.PostAuthenticate(ApplicationContext.User.Identity);
            }
        }
    }
}
