using System;

namespace JalreZa.Validation
{
    /// <summary>
    /// A message of a broken rule; two messages with the same text and severity are equal.
    /// </summary>
    public sealed class MessageInfo
    {
        public MessageInfo(string description, RuleSeverity severity)
        {
            Description = description;
            Severity = severity;
        }

        public string Description { get; private set; }

        public RuleSeverity Severity { get; private set; }

        public override bool Equals(object obj)
        {
            return obj is MessageInfo other && other.Description == Description && other.Severity == Severity;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Description, Severity);
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
