namespace JalreZa.Business
{
    public interface ITemplateService
    {
        /// <summary>
        /// Takes a template string and any object, and returns the resulting string.
        /// </summary>
        string Apply(string template, object obj);
    }
}
