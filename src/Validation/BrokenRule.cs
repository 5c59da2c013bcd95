using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using JalreZa.Business;
using JalreZa.Serialization;

namespace JalreZa.Validation
{
	/// <summary>
	/// Contains information about a broken business rule.
	/// </summary>
	[Serializable]
	public sealed class BrokenRule : MobileObject
	{
        private String _ruleName;
		private String _description;
        private String _property;
		private RuleSeverity _severity;

		/// <summary>
		/// Create an instance of the class.
		/// </summary>
		/// <param name="asyncRule">Async rule for this BrokenRule.</param>
		/// <param name="result">AsyncRuleResult.</param>
		internal BrokenRule(IAsyncRuleMethod asyncRule, AsyncRuleResult result)
		{
			// For async rules, severity comes from the result, so a per-result change takes
			// effect.
			_ruleName = asyncRule.RuleName;
			_description = result.Description;
			_severity = result.Severity;
            // The primary property's name is recorded, even when the rule monitors several
            // properties.
            _property = asyncRule.AsyncRuleArgs.Properties[0].Name;
        }

		/// <summary>
		/// Create an instance of the class.
		/// </summary>
		/// <param name="rule">Rule for this BrokenRule.</param>
		/// <param name="result">RuleResult.</param>
		internal BrokenRule(IRuleMethod rule, RuleResult result)
		{
			_ruleName = rule.RuleName;
			_description = result.Description;
            _property = rule.RuleArgs.PropertyName;
			// For sync rules, severity comes from the rule's arguments, not from the result.
			_severity = rule.RuleArgs.Severity;
		}

        /// <summary>
        /// Initializes a new instance of <see cref="BrokenRule"/>.
        /// </summary>
        /// <param name="info">Object data.</param>
        /// <param name="context">Serialization context.</param>
        private BrokenRule(SerializationInfo info, StreamingContext context) 
            : base(info, context) 
        { /* mobile object */ }

        /// <summary>
        /// Gets the name of the broken rule.
        /// </summary>
		public string RuleName => _ruleName;

        /// <summary>
        /// Gets a description of the broken rule.
        /// </summary>
        public string Description => _description;

        /// <summary>
        /// Gets the technical 'key' for the failed property.
        /// </summary>
        public string Property => _property;

        /// <summary>
        /// Gets the severity of the broken rule.
        /// </summary>
		public RuleSeverity Severity => _severity;

		/// <summary>
		/// Converts the object into a <see cref="SerializationInfo"/> object
		/// using the specified formatter.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		protected override void OnGetState(SerializationInfo info)
		{
			// Keys are the field names through nameof. Renaming a field changes its key, and
			// earlier serialized data then no longer restores that field.
			base.OnGetState(info);
			info.AddValue(nameof(_ruleName), _ruleName);
			info.AddValue(nameof(_description), _description);
            info.AddValue(nameof(_property), _property);
            info.AddValue(nameof(_severity), _severity);
		}

		/// <summary>
		/// Converts a <see cref="SerializationInfo"/> object into a
		/// <see cref="BrokenRule"/>
		/// using the specified formatter.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		protected override void OnSetState(SerializationInfo info)
		{
			base.OnSetState(info);
            // Each field is restored only when its key is present. An absent key leaves the field
            // at null or the default severity.
            var names = info.GetNameSet();

            if (names.Contains(nameof(_ruleName)))
                _ruleName = info.GetValue<string>(nameof(_ruleName));

            if (names.Contains(nameof(_description)))
                _description = info.GetValue<string>(nameof(_description));

            if (names.Contains(nameof(_property)))
                _property = info.GetValue<string>(nameof(_property));

            if (names.Contains(nameof(_severity)))
                _severity = info.GetValue<RuleSeverity>(nameof(_severity));
        }
    }
}
