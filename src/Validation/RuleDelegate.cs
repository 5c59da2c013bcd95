namespace JalreZa.Validation
{
    /// <summary>
    /// Signature for rule handlers. When you create a rule method
    /// you must use this signature.
    /// </summary>
    /// <param name="target">
    /// Instance of the object containing the rule method.
    /// </param>
    public delegate RuleResult RuleHandler(object target, RuleArgs e);

    /// <summary>
    /// Signature for rule handlers. When you create a rule method
    /// you must use this signature ... where T is the
    /// type of the object containing the method, and R
    /// is the type of the RuleArgs parameter.
    /// </summary>
    /// <param name="target">
    /// Instance of the object containing the rule method.
    /// </param>
    public delegate RuleResult RuleHandler<T, R>(T target, R e) where R : RuleArgs;
}
