/*
 * Collects PersisterStatementLogItem entries and exposes their count and an array of them.
 */
namespace JalreZa.Logging
{
    public interface IPersisterStatementLogger
    {
        int Count { get; }
        PersisterStatementLogItem[] GetLog();
        void Log(PersisterStatementLogItem obj);
    }
}
