using System;
using System.Linq;
using JalreZa.Business;

namespace JalreZa.Validation
{
    /// <summary>
    /// A rule registered through RuleHandler with its arguments and priority.
    /// </summary>
    internal sealed class RuleMethod : IRuleMethod
    {
        private readonly RuleHandler _handler;

        public RuleMethod(RuleHandler handler, RuleArgs args, int priority)
        {
            _handler = handler;
            RuleArgs = args;
            Priority = priority;
            RuleName = string.Format("rule://{0}/{1}", handler.Method.Name, args);
        }

        public int Priority { get; private set; }

        public string RuleName { get; private set; }

        public RuleArgs RuleArgs { get; private set; }

        public RuleResult Invoke(object target)
        {
            return _handler(target, RuleArgs);
        }
    }

    /// <summary>
    /// A rule registered through RuleHandler&lt;T, R&gt;, called with the typed target and arguments.
    /// </summary>
    internal sealed class RuleMethod<T, R> : IRuleMethod where R : RuleArgs
    {
        private readonly RuleHandler<T, R> _handler;
        private readonly R _args;

        public RuleMethod(RuleHandler<T, R> handler, R args, int priority)
        {
            _handler = handler;
            _args = args;
            Priority = priority;
            RuleName = string.Format("rule://{0}/{1}", handler.Method.Name, args);
        }

        public int Priority { get; private set; }

        public string RuleName { get; private set; }

        public RuleArgs RuleArgs => _args;

        public RuleResult Invoke(object target)
        {
            return _handler((T)target, _args);
        }
    }

    /// <summary>
    /// A rule registered through AsyncRuleHandler. It reads its property values when it starts
    /// and reports its result through the complete handler.
    /// </summary>
    internal sealed class AsyncRuleMethod : IAsyncRuleMethod
    {
        private readonly AsyncRuleHandler _handler;

        public AsyncRuleMethod(AsyncRuleHandler handler, AsyncRuleArgs args, RuleSeverity severity)
        {
            _handler = handler;
            AsyncRuleArgs = args;
            Severity = severity;
            RuleArgs = new RuleArgs(args.Properties[0], severity);
            RuleName = string.Format("rule://{0}/{1}", handler.Method.Name, args.Properties[0].Name);
        }

        public int Priority => 0;

        public string RuleName { get; private set; }

        public RuleArgs RuleArgs { get; private set; }

        public AsyncRuleArgs AsyncRuleArgs { get; private set; }

        public RuleSeverity Severity { get; private set; }

        public void Invoke(object target, AsyncRuleCompleteHandler complete)
        {
            var managedProperties = (IManagedProperties)target;
            var propertyValues = AsyncRuleArgs.Properties.ToDictionary(i => i.Name, i => managedProperties.ReadProperty(i));
            var context = new AsyncValidationRuleContext(AsyncRuleArgs, propertyValues, new AsyncRuleResult(this), result => complete(this, result));
            _handler(context);
        }

        /// <summary>
        /// An async rule has no synchronous result; the engine calls the other Invoke.
        /// </summary>
        RuleResult IRuleMethod.Invoke(object target)
        {
            throw new NotSupportedException(RuleName);
        }
    }
}
