/*
 * Async rule callbacks: one runs with a context, and two receive an AsyncRuleResult.
 */
namespace JalreZa.Validation
{
    public delegate void AsyncRuleHandler(AsyncValidationRuleContext context);
    public delegate void AsyncRuleResultHandler(AsyncRuleResult result);

    public delegate void AsyncRuleCompleteHandler(object sender, AsyncRuleResult result);
}
