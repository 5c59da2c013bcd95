/*
 * Checks sign-in, identity data, sessions, principal caching, claims principals and
 * permission-based authorization against the test database. Each test inserts its users,
 * identifiers, roles and permission rows through Db under its own login names, because rows
 * persist for the whole run. It then drives Principal or a support class and reads the effects
 * from ApplicationContext.User and the sessions table. Secured and Unlisted are the authorizable
 * objects whose rules do or do not come from the permission tree. Fetch modes that a process reads
 * once are run in child processes through TestHost.RunScenario.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Threading.Tasks;
using JalreZa.Business.FieldManager;
using JalreZa.Caching;
using JalreZa.Components;
using JalreZa.Security;
using JalreZa.Security.Claims;
using JalreZa.Services;
using JalreZa.Transport.Server;
using Xunit;

namespace JalreZa.Tests
{
    public class SecurityTests : IClassFixture<PortalHostFixture>
    {
        private readonly PortalHostFixture _host;

        public SecurityTests(PortalHostFixture host)
        {
            TestHost.Ensure();
            // The fixture's host is shared by the class; only LoginAndLogoutGoThroughTheHost
            // routes calls through it.
            _host = host;
        }

        /// <summary>
        /// Counts all session rows, so tests compare before and after values rather than absolute
        /// numbers.
        /// </summary>
        private static int Sessions() => Db.Scalar<int>("SELECT count(*) FROM sessions");

        [Fact]
        public async Task LoginOpensASessionForEachIdentityType()
        {
            // Branch 20 becomes the default and 21 a second branch. A GOOGLE identifier is added
            // beside the PIN and EAN kept on the user row.
            var id = Db.AddUser("sec-ada", "pw1", "1234", "8590001", 20, 21);
            Db.Execute("INSERT INTO userident (iduser, identtype, value) VALUES ($1, 'GOOGLE', 'g-ada')", id);

            Assert.True(Principal.Login("sec-ada", "pw1"));
            var identity = ApplicationContext.User.Identity;
            // The values come from several places. IDOwner 1 comes from AddUser and IDBranch 20
            // from the default branch. IDStock 77 is set by the recording post-authenticator, and
            // the name is the user's full name.
            Assert.Equal((id, 1, 20, 77, "sec-ada Full", true), (identity.IDUser, identity.IDOwner, identity.IDBranch, identity.IDStock, identity.Name, identity.IsAuthenticated));
            Assert.Equal(Db.Scalar<int>("SELECT max(idsession) FROM sessions WHERE iduser = $1", id), identity.IDSession);
            // The session row keeps the address reported by FixedClientInfo.
            Assert.Equal("127.0.0.1", Db.Scalar<string>("SELECT ip FROM sessions WHERE idsession = $1", identity.IDSession));

            // Passing a branch signs in to it instead of the default.
            Assert.True(Principal.Login("sec-ada", "pw1", 21));
            Assert.Equal(21, ApplicationContext.User.Identity.IDBranch);
            Assert.True(Principal.Login(IdentityType.PIN, "1234", null));
            Assert.True(Principal.Login(IdentityType.EAN, "8590001", null));
            Assert.True(await Principal.LoginAsync(IdentityType.GOOGLE, "g-ada", null));
            Assert.Equal(id, ApplicationContext.User.Identity.IDUser);

            // A failed login replaces the current user with an unauthenticated one named
            // UnknownIdentity.
            Assert.False(Principal.Login("sec-ada", "wrong"));
            Assert.False(ApplicationContext.User.Identity.IsAuthenticated);
            Assert.False(Principal.Login(IdentityType.PIN, "0000", null));
            Assert.Equal("UnknownIdentity", ApplicationContext.User.Identity.Name);

            // Under the default Authentication setting, an identity verified elsewhere is
            // accepted. After switching to Windows, the same call gives an unauthenticated user
            // and password login fails. The finally block restores the setting for later tests.
            var elsewhere = new IdentityData { IsAuthenticated = true, IDUser = id, IDSession = identity.IDSession, UserName = "sec-ada" };
            Principal.SetToAuthenticatedIdentity(elsewhere);
            ApplicationContext.ConfigurationManager.SetValue("Authentication", "Windows");
            try
            {
                Principal.SetToAuthenticatedIdentity(elsewhere);
                Assert.False(ApplicationContext.User.Identity.IsAuthenticated);
                Principal.Logout();
                Assert.False(Principal.Login("sec-ada", "pw1"));
            }
            finally
            {
                ApplicationContext.ConfigurationManager.SetValue("Authentication", "Avalanche");
            }
        }

        [Fact]
        public async Task IdentityVerifiedElsewhereCarriesItsData()
        {
            var data = new IdentityData { IsAuthenticated = true, IDUser = 5, IDSession = 50, IDOwner = 1, IDBranch = 2, UserName = "Elsewhere" };
            data.CustomData["Lang"] = "cs";
            data.CustomData["Level"] = 3;
            Principal.SetToAuthenticatedIdentity(data);

            var identity = ApplicationContext.User.Identity;
            Assert.Equal(("Elsewhere", 5, 50, true), (identity.Name, identity.IDUser, identity.IDSession, identity.IsAuthenticated));
            // Typed custom data reads by key, and a missing int key yields int.MinValue. The
            // untyped overload returns string pairs.
            Assert.Equal(3, identity.GetCustomData<int>("Level"));
            Assert.Equal(int.MinValue, identity.GetCustomData<int>("Missing"));
            Assert.Contains(new System.Collections.Generic.KeyValuePair<string, string>("Lang", "cs"), identity.GetCustomData());
            // An identity built from IdentityData lets branch and stock be changed directly,
            // unlike the claims identity further down.
            Assert.True(identity.CanChangeBranch && identity.CanChangeStock);
            identity.IDBranch = 3;
            identity.IDStock = 4;
            Assert.Equal((3, 4), (identity.IDBranch, identity.IDStock));
            Assert.False(ApplicationContext.User.IsInRole("Admin"));

            Task<IDefaultPrincipal> unflowed;
            // With execution context flow suppressed, the task is expected to see an
            // unauthenticated user rather than the one set above.
            using (System.Threading.ExecutionContext.SuppressFlow())
                unflowed = Task.Run(() => ApplicationContext.User);
            Assert.False((await unflowed).Identity.IsAuthenticated);
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            Db.AddUser("sec-bob", "pw2");
            Assert.True(Principal.Login("sec-bob", "pw2"));
            // Clearing after login leaves only what Logout triggers: an unauthenticated
            // UnknownIdentity.
            TestServices.PostAuthenticated.Clear();
            Principal.Logout();
            Assert.False(ApplicationContext.User.Identity.IsAuthenticated);
            Assert.Equal(new[] { "UnknownIdentity:False" }, TestServices.PostAuthenticated);
        }

        [Fact]
        public void LoginAndLogoutGoThroughTheHost()
        {
            var id = Db.AddUser("sec-http", "pw3");
            // Inside this block calls go through the host, and the activity log row written there
            // carries the signed-in user's ID.
            using (_host.UseHttp())
            {
                Assert.True(Principal.Login("sec-http", "pw3"));
                Assert.Equal(id, ApplicationContext.User.Identity.IDUser);
                Tools.ToolActivityLog.ExecuteAsync("HttpUser", "signed in").Wait();
                Assert.Equal(id, Db.Scalar<int>("SELECT iduser FROM toolactivitylog WHERE toolcode = 'HttpUser'"));
                Principal.Logout();
                Assert.False(ApplicationContext.User.Identity.IsAuthenticated);

                // With the default entry set to None, login throws a DataPortalException whose
                // inner SecurityException mentions Nothing. The finally block puts back Required.
                ApplicationContext.DataPortalContextPrincipal[string.Empty] = "None";
                try
                {
                    var refused = Assert.Throws<DataPortalException>(() => Principal.Login("sec-http", "pw3"));
                    Assert.Contains("Nothing", Assert.IsType<SecurityException>(refused.InnerException).Message);
                }
                finally
                {
                    ApplicationContext.DataPortalContextPrincipal[string.Empty] = "Required";
                }
            }
        }

        [Fact]
        public void ServiceSupportCachesPrincipals()
        {
            Db.AddUser("sec-svc1", "a");
            Db.AddUser("sec-svc2", "b");
            Db.AddUser("sec-svc3", "c");
            // PrincipalCacheSize is 2 for the run. A repeated Setup with the same credentials
            // returns the cached principal, makes it the current user and opens no session.
            var support = new ServiceSupport();
            var first = support.Setup(IdentityType.LOGIN, "sec-svc1", "a");
            Assert.True(first.Identity.IsAuthenticated);
            var sessions = Sessions();
            Assert.Same(first, support.Setup(IdentityType.LOGIN, "sec-svc1", "a"));
            Assert.Same(first, ApplicationContext.User);
            Assert.Equal(sessions, Sessions());

            // Two more users push the first out of the two-slot cache, so its next Setup signs in
            // again. That makes three new sessions in all, for svc2, svc3 and svc1.
            support.Setup(IdentityType.LOGIN, "sec-svc2", "b");
            support.Setup(IdentityType.LOGIN, "sec-svc3", "c");
            Assert.NotSame(first, support.Setup(IdentityType.LOGIN, "sec-svc1", "a"));
            Assert.Equal(sessions + 3, Sessions());

            var data = new IdentityData { IsAuthenticated = true, IDUser = 9, IDSession = 90, UserName = "Data" };
            // A principal made from supplied identity data is cached for its type and key, so a
            // later call with other data returns the first one.
            var fromData = support.Setup(IdentityType.APIKEY, "key-9", null, data);
            Assert.Same(fromData, support.Setup(IdentityType.APIKEY, "key-9", null, new IdentityData()));
        }

        [Fact]
        public void ClaimsPrincipalCarriesIdentityAndRoles()
        {
            var id = Db.AddUser("sec-claims", "pw4", branches: 30);
            // The user's only branch is 30; of the two role rows, only the one with 30 is expected
            // to count.
            Db.Execute("INSERT INTO userrole (idcontact, idstock, code) VALUES ($1, 30, 'Admin'), ($1, 31, 'Other')", id);
            var fetcher = new ClaimsPrincipalFetcher(ServiceProvider.GetService<IIdentityFetcher>(), ServiceProvider.GetService<IIdentityRoleFetcher>());

            var principal = fetcher.Fetch("Cookies", IdentityType.LOGIN, "sec-claims", "pw4");
            var identity = ((IDefaultPrincipal)principal).Identity;
            Assert.Equal((id, 30, "sec-claims Full", true), (identity.IDUser, identity.IDBranch, identity.Name, identity.IsAuthenticated));
            Assert.True(principal.IsInRole("Admin"));
            Assert.False(principal.IsInRole("Other"));
            // The claims identity refuses branch changes.
            Assert.Throws<NotSupportedException>(() => identity.IDBranch = 1);

            // An empty or wrong password and an unsupported identity type return null rather than
            // throwing.
            Assert.Null(fetcher.Fetch("Cookies", IdentityType.LOGIN, "sec-claims", ""));
            Assert.Null(fetcher.Fetch("Cookies", IdentityType.FACEBOOK, "x", null));
            Assert.Null(fetcher.Fetch("Cookies", IdentityType.LOGIN, "sec-claims", "wrong"));

            // A repeated Setup with the same arguments returns the same principal.
            var support = new ClaimsServiceSupport(fetcher);
            var cached = support.Setup("Cookies", IdentityType.LOGIN, "sec-claims", "pw4");
            Assert.Same(cached, support.Setup("Cookies", IdentityType.LOGIN, "sec-claims", "pw4"));
        }

        /// <summary>
        /// Gives a new user a permission tree with Secured and Other as roots, and two tool
        /// modules. The dial registry rows are added only when absent, since tooldial is emptied
        /// once per run and several tests call this. DialCache.ClearDials then drops any dial
        /// already cached.
        /// </summary>
        internal static int AddPermissionTree(string login, string password)
        {
            var id = Db.AddUser(login, password);
            Db.Execute(@"INSERT INTO toolpermdial (id, iduser, idparent, code, idtooltype, toolpermstock) VALUES
                (1, $1, NULL, 'Secured', 100, true), (2, $1, 1, 'Secured.get_Secret', 102, false), (3, $1, 1, 'Secured.set_Name', 102, false),
                (4, $1, 1, 'Secured.Approve', 101, false), (5, $1, 1, 'Secured.Reject', 101, true), (6, $1, NULL, 'Other', 100, true)", id);
            Db.Execute("INSERT INTO toolmodule (iduser, code, name, toolperm, toolpermstock) VALUES ($1, 'Orders', 'Orders', 1, 0), ($1, 'Stock', 'Stock', 0, 1)", id);
            if (Db.Scalar<int>("SELECT count(*) FROM tooldial WHERE code = 'ToolPermDial'") == 0)
            {
                Db.AddDial("ToolPermDial", typeof(Tools.ToolPermTreeCollection).FullName, "SELECT * FROM toolpermdial WHERE iduser = [@IDUser@] ORDER BY id");
                Db.AddDial("ToolModule", "Avalanche.Tools.ToolModule", "SELECT * FROM toolmodule WHERE iduser = [@IDUser@] ORDER BY code");
                DialCache.ClearDials();
            }
            return id;
        }

        [Fact]
        public void AuthorizationRulesComeFromThePermissionTree()
        {
            AddPermissionTree("sec-auth", "pw5");
            Assert.True(Principal.Login("sec-auth", "pw5"));
            var secured = Secured.New();

            // Rows marked false deny their member: Secret cannot be read, Name cannot be written
            // and Approve cannot run. Reject is allowed, and so is a method with no node.
            Assert.True(secured.CanReadProperty("Name") && secured.CanWriteProperty("Secret"));
            Assert.False(secured.CanReadProperty("Secret"));
            Assert.False(secured.CanWriteProperty("Name"));
            Assert.False(secured.CanExecuteMethod("Approve"));
            Assert.True(secured.CanExecuteMethod("Reject") && secured.CanExecuteMethod("Unlisted"));

            // A denied read returns an empty string, while a denied write throws with the property
            // name in the message.
            secured.Secret = "hidden";
            Assert.Equal(string.Empty, secured.Secret);
            var denied = Assert.Throws<SecurityException>(() => secured.Name = "x");
            Assert.Equal("Property set not allowed (Name)", denied.Message);

            // With CheckPermissions off, both the denied method and the denied tool module are
            // allowed; finally turns checking back on.
            ApplicationContext.ConfigurationManager.SetValue("CheckPermissions", false);
            try
            {
                Assert.True(secured.CanExecuteMethod("Approve"));
                Assert.True(ToolSupport.HasToolPermission("Stock"));
            }
            finally
            {
                ApplicationContext.ConfigurationManager.SetValue("CheckPermissions", true);
            }

            var unlisted = Unlisted.New();
            Assert.True(unlisted.CanReadProperty("Value") && unlisted.CanExecuteMethod("Anything"));
        }

        [Fact]
        public async Task ToolPermissionsComeFromTheToolModuleDial()
        {
            AddPermissionTree("sec-tools", "pw6");
            Assert.True(Principal.Login("sec-tools", "pw6"));
            // From the ToolModule rows, Orders is permitted and Stock is not, while on stock it is
            // the other way round. A code with no row is permitted, and the async forms agree. An
            // empty code throws.
            Assert.True(ToolSupport.HasToolPermission("Orders"));
            Assert.False(ToolSupport.HasToolPermission("Stock"));
            Assert.True(ToolSupport.HasToolPermission("Unknown"));
            Assert.False(ToolSupport.HasToolPermissionOnStock("Orders"));
            Assert.True(await ToolSupport.HasToolPermissionOnStockAsync("Stock"));
            Assert.False(await ToolSupport.HasToolPermissionAsync("Stock"));
            Assert.Equal("Orders", ToolSupport.GetToolModule("Orders").Name);
            Assert.Throws<ArgumentNullException>(() => ToolSupport.HasToolPermission(""));
        }

        [Theory]
        [InlineData("Async", "True|True,False|True")]
        [InlineData("Preloaded", "False|True,False|InvalidOperationException")]
        public void AuthorizationRulesFetchModes(string mode, string expected)
        {
            // The fetch mode is read once per process, so each mode runs in its own scenario
            // process. Output reads: arrival flag | Name readable, Secret readable | Unlisted's
            // answer or exception name. Async rules arrive later and Unlisted is allowed.
            // Preloaded rules never signal arrival, and Unlisted throws.
            AddPermissionTree("sec-" + mode, "pw7");
            Assert.Equal(expected, TestHost.RunScenario("authorization", mode, "sec-" + mode, "pw7"));
        }
    }

    /// <summary>
    /// An object whose rules come from the "Secured" node of the permission tree.
    /// </summary>
    [Serializable]
    public sealed class Secured : BusinessBase<Secured>
    {
        public static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name);
        public string Name { get { return GetProperty(NameProperty); } set { SetProperty(NameProperty, value); } }
        public static readonly IPropertyInfo<string> SecretProperty = RegisterProperty<string>(p => p.Secret);
        public string Secret { get { return GetProperty(SecretProperty); } set { SetProperty(SecretProperty, value); } }

        /// <summary>
        /// Turning this on makes property and method access go through the permission checks
        /// exercised above.
        /// </summary>
        protected override bool IsAuthorizable => true;

        public static Secured New() => new Secured();

        private Secured()
        {
        }

        private Secured(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// An authorizable object that has no node in the permission tree.
    /// </summary>
    [Serializable]
    public sealed class Unlisted : BusinessBase<Unlisted>
    {
        public static readonly IPropertyInfo<string> ValueProperty = RegisterProperty<string>(p => p.Value);
        public string Value { get { return GetProperty(ValueProperty); } set { SetProperty(ValueProperty, value); } }

        /// <summary>
        /// Authorizable like Secured, yet with no tree node, which is what the fetch-mode scenarios
        /// contrast.
        /// </summary>
        protected override bool IsAuthorizable => true;

        public static Unlisted New() => new Unlisted();

        private Unlisted()
        {
        }

        private Unlisted(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
