using System;
using System.Collections.Generic;

namespace JalreZa.Tests
{
    /// <summary>
    /// Jobs that depend on settings a process reads once run here, each in a process of its own,
    /// started by TestHost.RunScenario.
    /// </summary>
    public static class Scenarios
    {
        private static readonly Dictionary<string, Func<string[], string>> _scenarios = new Dictionary<string, Func<string[], string>>
        {
            { "authorization", Authorization },
            { "localtime", LocalTime },
            { "managers", Managers },
        };

        public static int Main(string[] args)
        {
            Console.WriteLine(_scenarios[args[0]](args[1..]));
            return 0;
        }

        /// <summary>
        /// Reads the rules of Secured and of Unlisted, which has no node in the tree, under the
        /// fetch mode args[0]: whether the object was told its rules arrived later, then what it
        /// allows once they are in.
        /// </summary>
        private static string Authorization(string[] args)
        {
            TestServices.Join(TestServices.Create());
            ApplicationContext.ConfigurationManager.SetValue("AuthorizationRulesFetchMode", args[0]);
            Security.Principal.Login(args[1], args[2]);
            if (args[0] == "Preloaded")
                Security.AuthorizationRules.InitializeAsync().Wait();

            var secured = Secured.New();
            var arrived = Arrival(secured);
            secured.CanReadProperty("Name");
            var result = arrived.Wait(TimeSpan.FromSeconds(args[0] == "Async" ? 10 : 0)) + "|" + secured.CanReadProperty("Name") + "," + secured.CanReadProperty("Secret");
            try
            {
                var unlisted = Unlisted.New();
                arrived = Arrival(unlisted);
                unlisted.CanReadProperty("Value");
                arrived.Wait(TimeSpan.FromSeconds(args[0] == "Async" ? 10 : 0));
                return result + "|" + unlisted.CanReadProperty("Value");
            }
            catch (InvalidOperationException ex)
            {
                return result + "|" + ex.GetType().Name;
            }
        }

        private static System.Threading.ManualResetEventSlim Arrival(System.ComponentModel.INotifyPropertyChanged target)
        {
            var arrived = new System.Threading.ManualResetEventSlim();
            target.PropertyChanged += (s, e) => { if (e.PropertyName == string.Empty) arrived.Set(); };
            return arrived;
        }

        /// <summary>
        /// With "UseLocalDateTime", CESTNow is the time of the "TimeZoneId" zone here, and neither
        /// it nor InitializeAsync calls the data portal.
        /// </summary>
        private static string LocalTime(string[] args)
        {
            var calls = 0;
            TestServices.Join(TestServices.Create());
            ApplicationContext.ConfigurationManager.SetValue("TimeZoneId", args[0]);
            ApplicationContext.ConfigurationManager.SetValue("UseLocalDateTime", true);
            DataPortal.DataPortalInvokeComplete += e => calls++;
            Components.DateTimeSupport.InitializeAsync().Wait();
            var now = Components.DateTimeSupport.CESTNow;
            return now.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" + Components.DateTimeSupport.CESTToday.ToString("yyyy-MM-dd") + "|" + calls;
        }

        /// <summary>
        /// An application registers its own configuration and context managers before first use;
        /// with one user per process, the caller sees what LoginAsync and LogoutAsync (signing in
        /// as args[0] with password args[1]) leave, and so does the post-authenticator.
        /// </summary>
        private static string Managers(string[] args)
        {
            var services = TestServices.Create();
            services.Add(new Microsoft.Extensions.DependencyInjection.ServiceDescriptor(typeof(Application.IConfigurationManager), new DictionaryConfiguration()));
            services.Add(new Microsoft.Extensions.DependencyInjection.ServiceDescriptor(typeof(Application.IContextManager), new GlobalContext()));
            TestServices.Join(services);
            Security.Principal.SetToAuthenticatedIdentity(new Security.IdentityData { IsAuthenticated = true, IDSession = 1, UserName = "Scenario" });
            string user = null;
            System.Threading.Tasks.Task.Run(() => user = ApplicationContext.User.Identity.Name).Wait();
            var failed = Security.Principal.LoginAsync(Security.IdentityType.LOGIN, args[0], "wrong").Result + ":" + ApplicationContext.User.Identity.IsAuthenticated;
            var signedIn = Security.Principal.LoginAsync(Security.IdentityType.LOGIN, args[0], args[1]).Result + ":" + ApplicationContext.User.Identity.Name;
            Security.Principal.LogoutAsync().Wait();
            return ApplicationContext.ConfigurationManager.GetValue<string>("Greeting") + "|user:" + user + "|" + failed + "|" + signedIn +
                "|" + ApplicationContext.User.Identity.IsAuthenticated + "|" + string.Join(",", TestServices.PostAuthenticated);
        }

        private sealed class DictionaryConfiguration : Application.IConfigurationManager
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object> { { "Greeting", "custom:from the application" } };

            public T GetValue<T>(string name) => GetValue(name, Data.EmptyValues.Get<T>());
            public T GetValue<T>(string name, T defaultValue) => _values.TryGetValue(name, out var value) ? (T)value : defaultValue;
            public void SetValue<T>(string name, T value) => _values[name] = value;
        }

        /// <summary>
        /// One user for the whole process, whatever the thread.
        /// </summary>
        private sealed class GlobalContext : Application.IContextManager
        {
            private Security.IDefaultPrincipal _user;

            public Security.IDefaultPrincipal GetUser() => _user;
            public void SetUser(Security.IDefaultPrincipal principal) => _user = principal;
        }
    }
}
