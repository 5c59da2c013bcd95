using System;

namespace JalreZa.Validation
{
    /// <summary>
    /// Internal; IAsyncRuleMethod extends it and adds a callback-based Invoke.
    /// </summary>
    internal interface IRuleMethod
    {
        int Priority{ get; }
        string RuleName { get; }
        RuleArgs RuleArgs { get; }

        /// <summary>
        /// Invokes method that implements business rule.
        /// </summary>
        /// <param name="target">Object that contains logic that needs to be validated.</param>
        /// <returns>Condition of the business rule validation result.</returns>
        RuleResult Invoke(object target);
    }
}
