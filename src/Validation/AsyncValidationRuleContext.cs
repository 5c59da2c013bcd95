using System.Collections.Generic;

namespace JalreZa.Validation
{
    /// <summary>
    /// Passed to an async rule: the rule's arguments, the values of its properties taken when
    /// the rule started, and the result the rule fills in before it calls Complete.
    /// </summary>
    public sealed class AsyncValidationRuleContext
    {
        private readonly AsyncRuleResultHandler _complete;

        internal AsyncValidationRuleContext(AsyncRuleArgs args, Dictionary<string, object> propertyValues, AsyncRuleResult result, AsyncRuleResultHandler complete)
        {
            Args = args;
            PropertyValues = propertyValues;
            Result = result;
            _complete = complete;
        }

        public AsyncRuleArgs Args { get; private set; }

        public Dictionary<string, object> PropertyValues { get; private set; }

        public AsyncRuleResult Result { get; private set; }

        /// <summary>
        /// Reports the result; the rule counts as running until this is called.
        /// </summary>
        public void Complete()
        {
            _complete(Result);
        }
    }
}
