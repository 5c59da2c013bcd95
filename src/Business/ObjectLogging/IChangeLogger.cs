/*
 * Receives ILogChange items so they can be tracked, logged or removed.
 */
using JalreZa.Business.ObjectLogging;

namespace JalreZa.Business.ObjectLogging
{
    public interface IChangeLogger
    {
        void Track(ILogChange logChange);
        void Log(ILogChange logChange);
        void Remove(ILogChange logChange);
    }
}
