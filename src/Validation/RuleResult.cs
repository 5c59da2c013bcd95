namespace JalreZa.Validation
{
    /// <summary>
    /// Outcome of a rule; a failure carries the message shown for the broken rule.
    /// </summary>
    public sealed class RuleResult
    {
        private RuleResult(bool isSuccess, string description)
        {
            IsSuccess = isSuccess;
            Description = description;
        }

        public static RuleResult Success { get; } = new RuleResult(true, null);

        public static RuleResult Failure(string description)
        {
            return new RuleResult(false, description);
        }

        public bool IsSuccess { get; private set; }

        public string Description { get; private set; }
    }
}
