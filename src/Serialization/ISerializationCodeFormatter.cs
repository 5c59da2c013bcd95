/*
 * Rewrites a code string for serialization.
 */
namespace JalreZa.Serialization
{
    public interface ISerializationCodeFormatter
    {
        string Format(string code);
    }
}
