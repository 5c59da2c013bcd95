using System.Collections.Generic;
using JalreZa.Business.FieldManager;

namespace JalreZa.Validation
{
    /// <summary>
    /// Rule arguments that carry extra named values for the rule; a missing name reads as null.
    /// </summary>
    public class DecoratedRuleArgs : RuleArgs
    {
        private readonly Dictionary<string, object> _decorations = new Dictionary<string, object>();

        public DecoratedRuleArgs(IPropertyInfo propertyInfo) : base(propertyInfo)
        {
        }

        public DecoratedRuleArgs(IPropertyInfo propertyInfo, RuleSeverity severity) : base(propertyInfo, severity)
        {
        }

        public object this[string key]
        {
            get { return _decorations.TryGetValue(key, out var value) ? value : null; }
            set { _decorations[key] = value; }
        }
    }
}
