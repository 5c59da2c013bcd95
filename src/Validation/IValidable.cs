using System.Collections.Generic;

namespace JalreZa.Validation
{
    public interface IValidable
    {
        /// <summary>
        /// Returns nothing; use the params overload to get messages. A call with no arguments
        /// always picks this overload, not the params overload.
        /// </summary>
        void CheckRules();
        /// <summary>
        /// Applies rules to selected properties. If any rules returns error or
        /// warning, returns stringified message.
        /// </summary>
        /// <param name="propertyNames">List of properties that will be validated.</param>
        /// <returns>List of all messages for the specified properties.</returns>
        string[] CheckRules(params string[] propertyNames);
        /// <summary>
        /// Supresses validation bublling for this instance.
        /// </summary>
        void SuppressRuleChecking();
        /// <summary>
        /// Resumes validation bublling for this instance.
        /// </summary>
        void ResumeRuleChecking();
    }
}
