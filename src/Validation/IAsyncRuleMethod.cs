/*
 * A rule run asynchronously that finishes through a completion handler and carries a severity.
 */
namespace JalreZa.Validation
{
    internal interface IAsyncRuleMethod : IRuleMethod
    {
        new AsyncRuleArgs AsyncRuleArgs { get; }
        RuleSeverity Severity { get; }
        void Invoke(object target, AsyncRuleCompleteHandler complete);
    }
}
