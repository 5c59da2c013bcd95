/*
 * A change-logging item, identified only by its LogType.
 */
using JalreZa.Data;

namespace JalreZa.Business.ObjectLogging
{
    public interface ILogChange
    {
        LogType LogType { get; }
    }
}
