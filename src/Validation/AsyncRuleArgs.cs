using System;
using JalreZa.Business.FieldManager;

namespace JalreZa.Validation
{
	/// <summary>
	/// Args defines the property (or properties) that are
	/// monitored by the async rule.
	/// </summary>
	public class AsyncRuleArgs
	{
		/// <summary>
		/// Gets the list of properties
		/// monitored by the rule.
		/// </summary>
	    public IPropertyInfo[] Properties { get; protected set; }

		/// <summary>
		/// Creates an instance of the type.
		/// At least one primary property must be defined.
		/// </summary>
		/// <param name="primaryProperty">The primary property for the rule.</param>
		/// <param name="additionalProperties">Any additional properties for the rule..</param>
	    public AsyncRuleArgs(IPropertyInfo primaryProperty, params IPropertyInfo[] additionalProperties)
        {
            // The primary property is required. Additional ones are optional.
            if (primaryProperty == null)
                throw new ArgumentNullException(nameof(primaryProperty));

            // Index 0 always holds the primary property. BrokenRule reads index 0 as the property
            // that failed.
            var count = 1;

            // An explicit null for the params array is accepted and treated as having no extras.
            if (additionalProperties != null)
                count += additionalProperties.Length;

            Properties = new IPropertyInfo[count];
            Properties[0] = primaryProperty;

            if (additionalProperties != null)
                Array.Copy(additionalProperties, 0, Properties, 1, additionalProperties.Length);
        }
    }

	/// <summary>
	/// The result of an async rule method.
	/// </summary>
	public sealed class AsyncRuleResult
	{
		/// <summary>
		/// A result counts as valid until the rule sets it to false.
		/// </summary>
		private bool _result = true;
		private string _description;
		private RuleSeverity _severity;

		/// <summary>
		/// Gets or sets a value indicating whether the
		/// object's property value is valid.
		/// </summary>
		public bool Result
		{
			get => _result;
            set => _result = value;
		}

		/// <summary>
		/// Gets or sets a value indicating a message
		/// describing an invalid property value.
		/// </summary>
		public string Description
		{
			get => _description;
		    set => _description = value;
		}

		/// <summary>
		/// Gets or sets a value indicating the broken rule severity.
		/// </summary>
		public RuleSeverity Severity
		{
			get => _severity;
            set => _severity = value;
		}

		/// <summary>
		/// Creates an instance of the type.
		/// </summary>
		/// <param name="rule">The IAsyncRuleMethod that returns the result.</param>
		internal AsyncRuleResult(IAsyncRuleMethod rule)
		{
			// Severity starts as the rule's own and may be changed per result.
			_severity = rule.Severity;
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        public override string ToString()
        {
            // Returns null when no description was set.
            return _description;
        }
	}
}
