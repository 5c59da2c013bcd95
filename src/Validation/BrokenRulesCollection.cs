using System;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Business;

namespace JalreZa.Validation
{
    /// <summary>
    /// The broken rules of an object, one entry per failing rule, replaced when the rule fails
    /// again and removed when it passes.
    /// </summary>
    [Serializable]
    public sealed class BrokenRulesCollection : MobileList<BrokenRulesCollection, BrokenRule>
    {
        public BrokenRulesCollection()
        {
        }

        private BrokenRulesCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Returns the broken rules of one property.
        /// </summary>
        public BrokenRule[] GetBrokenRules(string propertyName)
        {
            lock (this)
                return this.Where(i => i.Property == propertyName).ToArray();
        }

        internal void Add(IRuleMethod rule, RuleResult result)
        {
            Replace(rule.RuleName, new BrokenRule(rule, result));
        }

        internal void Add(IAsyncRuleMethod rule, AsyncRuleResult result)
        {
            Replace(rule.RuleName, new BrokenRule(rule, result));
        }

        internal void Remove(string ruleName)
        {
            Replace(ruleName, null);
        }

        private void Replace(string ruleName, BrokenRule brokenRule)
        {
            lock (this)
            {
                var index = IndexOf(this.FirstOrDefault(i => i.RuleName == ruleName));
                if (index >= 0)
                    RemoveAt(index);
                if (brokenRule != null)
                    Add(brokenRule);
            }
        }
    }
}
