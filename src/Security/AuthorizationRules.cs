/*
 * Gives allow or deny answers for reading and writing properties and for executing methods, built
 * from the permission tree that ToolSupport returns for the dial code "ToolPermDial". The static
 * factories create an instance and run a Fetch overload. Fetch finds the parent entry by its Code,
 * walks its child items and fills one dictionary of property rules and one of method rules. The
 * Strict and Loose singletons instead answer from a fixed default. When configuration selects
 * "Preloaded", InitializeAsync builds rules for every entry of tool type 100 and stores them in
 * AuthorizationRulesCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using JalreZa.Caching;
using JalreZa.Components;
using JalreZa.Tools;

namespace JalreZa.Security
{
    public sealed class AuthorizationRules
    {
        /// <summary>
        /// Holds read and write permission for one property name. A property that has only a get
        /// entry or only a set entry keeps true for the other side.
        /// </summary>
        private class PropertyRule
        {
            public bool IsReadAllowed = true;
            public bool IsWriteAllowed = true;
        }

        /// <summary>
        /// When set, every check returns this value without looking at the dictionaries. Only
        /// Strict (false) and Loose (true) set it; instances built by Get leave it null.
        /// </summary>
        private bool? _defaultResult = null;
        /// <summary>
        /// Keys are the code text after the last dot. Fetch replaces both dictionaries, and the
        /// check methods lock on the dictionary instance itself.
        /// </summary>
        private Dictionary<string, PropertyRule> _propertyRules = null;
        private Dictionary<string, bool> _methodRules = null;   

        /// <summary>
        /// True only when the fixed default is false, as on Strict. A fetched instance reports
        /// false here even if every one of its rules denies.
        /// </summary>
        public bool IsStrict => _defaultResult == false;

        /// <summary>
        /// When no rule names the property the answer is true, so anything absent from the
        /// permission tree is allowed. For example, a tree holding only a denied "set_Total" still
        /// allows reading Total.
        /// </summary>
        public bool IsReadAllowed(string propertyName)
        {
            if (_defaultResult.HasValue)
                return _defaultResult.Value;

            lock (_propertyRules)
            {
                PropertyRule rule;   

                if (_propertyRules.TryGetValue(propertyName, out rule))
                    return rule.IsReadAllowed;
            }

            return true;
        }

        /// <summary>
        /// Uses the same lookup as IsReadAllowed but returns the set side of the rule; unknown
        /// names again default to true.
        /// </summary>
        public bool IsWriteAllowed(string propertyName)
        {
            if (_defaultResult.HasValue)
                return _defaultResult.Value;

            lock (_propertyRules)
            {
                PropertyRule rule;

                if (_propertyRules.TryGetValue(propertyName, out rule))
                    return rule.IsWriteAllowed;
            }

            return true;
        }

        /// <summary>
        /// A method rule holds a single flag per name, and a name with no rule is allowed.
        /// </summary>
        public bool IsExecuteAllowed(string methodName)
        {
            if (_defaultResult.HasValue)
                return _defaultResult.Value;

            lock (_methodRules)
            {
                return _methodRules.TryGetValue(methodName, out bool result) ? result : true;
            }
        }

        public static async Task InitializeAsync()
        {
            // Throws only when a user identity is present and reports that it is not
            // authenticated. A null user or identity makes the comparison false, so the call
            // passes.
            if (ApplicationContext.User?.Identity?.IsAuthenticated == false)
                throw new SecurityException(Properties.Resources.UnauthenticatedUserException);

            // The mode defaults to "Sync", and any value other than "Preloaded" leaves the cache
            // untouched here.
            string mode = ApplicationContext.ConfigurationManager.GetValue<string>("AuthorizationRulesFetchMode", "Sync");

            if (mode == "Preloaded")
            {
                IDial data = await ToolSupport.GetDialAsync("ToolPermDial");
                ToolPermTreeCollection dial = data as ToolPermTreeCollection;
                // Each entry of tool type 100 becomes a cache key (its Code) mapped to rules built
                // from its children, with one fetched collection shared by all of them.
                // ToDictionary throws if two entries share a Code.
                AuthorizationRulesCache.Set(dial.Where(i => i.IDToolType == 100).ToDictionary(k => k.Code, v =>
                {
                    return Get(v, dial);
                }));
            }           
        }

        /// <summary>
        /// Shared instances whose fixed default answers every check (false for Strict, true for
        /// Loose) before any dictionary is used.
        /// </summary>
        internal static AuthorizationRules Strict { get; } = new AuthorizationRules { _defaultResult = false, _propertyRules = new Dictionary<string, PropertyRule>(0), _methodRules = new Dictionary<string, bool>(0) };
        internal static AuthorizationRules Loose { get; } = new AuthorizationRules { _defaultResult = true, _propertyRules = new Dictionary<string, PropertyRule>(0), _methodRules = new Dictionary<string, bool>(0) };

        /// <summary>
        /// Builds rules from a parent entry that is already resolved, so InitializeAsync fetches
        /// the tree only once for all objects.
        /// </summary>
        private static AuthorizationRules Get(ToolPermTree toolPermTreeParent, ToolPermTreeCollection toolPermTreeCollection)
        {
            AuthorizationRules rules = new AuthorizationRules();
            rules.Fetch(toolPermTreeParent, toolPermTreeCollection);
            return rules;
        }

        /// <summary>
        /// The synchronous path fetches the permission tree and builds rules for the entry whose
        /// Code equals objectCode.
        /// </summary>
        internal static AuthorizationRules Get(string objectCode)
        {
            AuthorizationRules rules = new AuthorizationRules();
            rules.Fetch(objectCode);
            return rules;
        }

        internal static async Task<AuthorizationRules> GetAsync(string objectCode)
        {
            AuthorizationRules rules = new AuthorizationRules();
            await rules.FetchAsync(objectCode);
            return rules;
        }

        /// <summary>
        /// The constructor is private, so instances come only from the static factories and the
        /// Strict and Loose initializers.
        /// </summary>
        private AuthorizationRules()
        {
        }

        private void Fetch(string objectCode)
        {
            ToolPermTreeCollection dial = (ToolPermTreeCollection)ToolSupport.GetDial("ToolPermDial");
            Fetch(objectCode, dial);
        }

        private async Task FetchAsync(string objectCode)
        {
            ToolPermTreeCollection dial = (await ToolSupport.GetDialAsync("ToolPermDial") as ToolPermTreeCollection);
            Fetch(objectCode, dial);
        }

        private void Fetch(string objectCode, ToolPermTreeCollection toolPermTreeCollection)
        {
            // The parent is looked up by its "Code" field. If the lookup gives null, the next
            // overload leaves both dictionaries empty and every check returns true.
            ToolPermTree toolPermTreeParent = toolPermTreeCollection.GetEntry("Code", objectCode);
            Fetch(toolPermTreeParent, toolPermTreeCollection);
        }

        private void Fetch(ToolPermTree toolPermTreeParent, ToolPermTreeCollection toolPermTreeCollection)
        {
            if (toolPermTreeParent != null)
            {
                Dictionary<string, PropertyRule> propertyRules = new Dictionary<string, PropertyRule>();
                Dictionary<string, bool> methodRules = new Dictionary<string, bool>();

                // Each child entry adds either one method flag or one half of a property rule,
                // chosen by its tool type; other tool types are ignored.
                foreach (var entry in toolPermTreeCollection.GetChildItems(toolPermTreeParent.ID, true))
                {
                    string code = entry.Code;
                    int idToolType = entry.IDToolType;
                    bool toolPermStock = entry.ToolPermStock;

                    // Keeps only the text after the last dot, so "Orders.get_Total" becomes
                    // "get_Total". With no dot, LastIndexOf gives -1 and the whole code is kept.
                    code = code.Substring(code.LastIndexOf(".") + 1);

                    switch (idToolType)
                    {
                        // Tool type 101 adds a method flag. Add throws if two entries reduce to
                        // the same method name.
                        case 101: { methodRules.Add(code, toolPermStock); break; };
                        case 102:
                            {
                                // A tool type 102 code is split at the first underscore:
                                // "get_Total" gives the operation "get" and the property "Total".
                                // A get entry and a set entry for the same property share one
                                // PropertyRule.
                                int index = code.IndexOf("_");
                                string operation = code.Substring(0, index);
                                code = code.Substring(index + 1);

                                if (!propertyRules.TryGetValue(code, out PropertyRule rule))
                                    propertyRules.Add(code, rule = new PropertyRule());

                                // An operation other than "get" or "set" still creates the rule
                                // but changes nothing, so both sides stay true.
                                switch (operation)
                                {
                                    case "get": { rule.IsReadAllowed = toolPermStock; break; };
                                    case "set": { rule.IsWriteAllowed = toolPermStock; break; };
                                }

                                break;
                            };
                    }
                }

                // Both dictionaries are assigned together, only after the loop has filled them.
                _propertyRules = propertyRules;
                _methodRules = methodRules;
            }
            else
            {
                // Without a parent entry the rules are empty, so every check falls through to
                // true.
                _propertyRules = new Dictionary<string, PropertyRule>(0);
                _methodRules = new Dictionary<string, bool>(0);
            }
        }
    }
}
