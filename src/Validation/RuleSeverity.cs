using System.Linq;

namespace JalreZa.Validation
{
    /// <summary>
    /// Condition that indicates the results of a business rule validation.
    /// </summary>
    public enum RuleSeverity
    {
        /// <summary>
        /// Indicates a serious rule violation that should prevent
        /// the object from being saved.
        /// </summary>
        Error,
        /// <summary>
        /// Indicates a minor validation issue that should not prevent
        /// the object from being saved.
        /// </summary>
        Warning,
        /// <summary>
        /// Represents a message or other non-critical result.
        /// </summary>
        Information
    };
}
