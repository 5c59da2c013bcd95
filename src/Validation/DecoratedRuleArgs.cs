using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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

        /// <summary>
        /// The property name and the decorations in key order, so that registrations of one rule
        /// method on one property that differ in their decorations get rule names of their own.
        /// </summary>
        public override string ToString()
        {
            return PropertyName + "?" + string.Join("&", _decorations.OrderBy(i => i.Key, StringComparer.Ordinal)
                .Select(i => i.Key + "=" + (i.Value is IPropertyInfo propertyInfo ? propertyInfo.Name : Convert.ToString(i.Value, CultureInfo.InvariantCulture))));
        }
    }
}
