/*
 * Looks up a dial by its code.
 */
namespace JalreZa.Tools
{
    public interface IDialContainer
    {
        IDial GetDial(string code);
    }
}
