/*
 * Object offering a parameterless Create for design-time use.
 */
namespace JalreZa.Transport.Client
{
    public interface IDesignTimeTarget
    {
        void Create();
    }
}
