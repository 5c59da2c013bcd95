/*
 * Returns the authorization rules for an object code from AuthorizationRulesCache, loading and
 * caching them on a miss. The AuthorizationRulesFetchMode setting is read once, when the class is
 * first used. It decides what the synchronous Get does on a miss.
 */
using System;
using System.Threading.Tasks;
using JalreZa.Caching;

namespace JalreZa.Security
{
    internal static class SharedAuthorizationRules
    {
        private static readonly bool _isAsync;
        private static readonly bool _isPreloaded;

        static SharedAuthorizationRules()
        {
            string fetchMode = ApplicationContext.ConfigurationManager.GetValue("AuthorizationRulesFetchMode", "Sync");
            // Any value other than "Async" or "Preloaded", including the default "Sync", makes Get
            // load the rules itself.
            _isAsync = fetchMode == "Async";
            _isPreloaded = fetchMode == "Preloaded";
        }

        public static AuthorizationRules Get(string objectCode)
        {
            AuthorizationRules authorizationRules = AuthorizationRulesCache.Get(objectCode);
            if (authorizationRules == null)
            {
                // In Async mode a miss returns the strict rules rather than blocking on a fetch.
                if (_isAsync)
                    return AuthorizationRules.Strict;

                if (_isPreloaded)
                    throw new InvalidOperationException("Authorization rules not preloaded for the current user.");

                authorizationRules = AuthorizationRules.Get(objectCode);
                AuthorizationRulesCache.Set(objectCode, authorizationRules);
            }
            return authorizationRules;
        }

        public static async Task<AuthorizationRules> GetAsync(string objectCode)
        {
            AuthorizationRules authorizationRules = AuthorizationRulesCache.Get(objectCode);
            if (authorizationRules == null)
            {
                // GetAsync loads on a miss in every mode, including Preloaded.
                authorizationRules = await AuthorizationRules.GetAsync(objectCode);
                AuthorizationRulesCache.Set(objectCode, authorizationRules);
            }
            return authorizationRules;
        }
    }
}
