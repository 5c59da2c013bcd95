using System;
using JalreZa.Business.FieldManager;

namespace JalreZa.Validation
{
    /// <summary>
    /// Arguments of a rule: the property it checks and the severity a failure gets.
    /// </summary>
    public class RuleArgs
    {
        public RuleArgs(IPropertyInfo propertyInfo) : this(propertyInfo, RuleSeverity.Error)
        {
        }

        public RuleArgs(IPropertyInfo propertyInfo, RuleSeverity severity)
        {
            PropertyInfo = propertyInfo ?? throw new ArgumentNullException(nameof(propertyInfo));
            Severity = severity;
        }

        public IPropertyInfo PropertyInfo { get; private set; }

        public string PropertyName => PropertyInfo.Name;

        public RuleSeverity Severity { get; private set; }

        /// <summary>
        /// The part of the rule name that comes from the arguments: the property name.
        /// </summary>
        public override string ToString()
        {
            return PropertyName;
        }

        /// <summary>
        /// The name shown in rule messages: the friendly name, else the property name.
        /// </summary>
        public static string GetPropertyName(RuleArgs e)
        {
            return string.IsNullOrEmpty(e.PropertyInfo.FriendlyName) ? e.PropertyInfo.Name : e.PropertyInfo.FriendlyName;
        }
    }
}
