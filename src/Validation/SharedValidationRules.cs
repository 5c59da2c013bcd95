using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JalreZa.Validation
{
    /// <summary>
    /// The rules registered for each business type, shared by all its instances. It may be read
    /// from several threads at once.
    /// </summary>
    internal static class SharedValidationRules
    {
        private static readonly ConcurrentDictionary<Type, List<IRuleMethod>> _rules = new ConcurrentDictionary<Type, List<IRuleMethod>>();

        public static bool RulesExistFor(Type objectType)
        {
            return _rules.ContainsKey(objectType);
        }

        internal static void AddRule(Type objectType, IRuleMethod rule)
        {
            var rules = _rules.GetOrAdd(objectType, i => new List<IRuleMethod>());
            lock (rules)
                rules.Add(rule);
        }

        /// <summary>
        /// Returns a copy in priority order; rules of equal priority keep their registration
        /// order.
        /// </summary>
        internal static IRuleMethod[] GetRules(Type objectType)
        {
            if (!_rules.TryGetValue(objectType, out var rules))
                return Array.Empty<IRuleMethod>();
            lock (rules)
                return rules.OrderBy(i => i.Priority).ToArray();
        }
    }
}
