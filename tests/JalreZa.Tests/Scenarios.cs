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
        };

        public static int Main(string[] args)
        {
            Console.WriteLine(_scenarios[args[0]](args[1..]));
            return 0;
        }

        /// <summary>
        /// Reads the rules of Secured under the fetch mode args[0], as first given and after any
        /// asynchronous fetch, then those of Unlisted, which has no node in the tree.
        /// </summary>
        private static string Authorization(string[] args)
        {
            TestServices.Join(TestServices.Create());
            ApplicationContext.ConfigurationManager.SetValue("AuthorizationRulesFetchMode", args[0]);
            Security.Principal.Login(args[1], args[2]);
            if (args[0] == "Preloaded")
                Security.AuthorizationRules.InitializeAsync().Wait();

            var secured = Secured.New();
            var arrived = new System.Threading.ManualResetEventSlim();
            secured.PropertyChanged += (s, e) => { if (e.PropertyName == string.Empty) arrived.Set(); };
            var first = secured.CanReadProperty("Name") + "," + secured.CanReadProperty("Secret");
            if (args[0] == "Async")
                arrived.Wait(TimeSpan.FromSeconds(10));
            var second = secured.CanReadProperty("Name") + "," + secured.CanReadProperty("Secret");

            string unlisted;
            try
            {
                unlisted = Unlisted.New().CanReadProperty("Value").ToString();
            }
            catch (InvalidOperationException ex)
            {
                unlisted = ex.GetType().Name;
            }
            return first + "|" + second + "|" + unlisted;
        }
    }
}
