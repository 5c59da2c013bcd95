using System;
using System.Collections.Generic;

namespace JalreZa.Logging
{
  /// <summary>
  /// A object for storing Persister Statement Log Items in memory.
  /// </summary>
  public sealed class PersisterStatementLogger : IPersisterStatementLogger
  {
    /// <summary>
    /// Guards both the queue and its lazy creation, so Count, GetLog and Log see one consistent
    /// state across threads.
    /// </summary>
    object _lock = new object();

    int _capacity;

    Queue<PersisterStatementLogItem> _log;

    /// <summary>
    /// Gets the number of items in the log.
    /// </summary>
    public int Count
    {
      get
      {
        lock (_lock)
          return _log?.Count ?? 0;
      }
    }

    /// <summary>
    /// Gets the Persister Statement Log Items from the log as an array.
    /// </summary>
    /// <returns>An array of all logged Persister Statement Log Items.</returns>
    public PersisterStatementLogItem[] GetLog()
    {
      // Returns a copy, so callers can enumerate it while other threads keep logging.
      lock (_lock)
        return _log?.ToArray() ?? Array.Empty<PersisterStatementLogItem>();
    }

    /// <summary>
    /// Adds a Persister Statement Log Item to the log.
    /// </summary>
    /// <param name="obj">The item to be logged.</param>
    public void Log(PersisterStatementLogItem obj)
    {
      lock (_lock)
      {
        // The queue is created on the first Log call, so capacity is read from configuration then
        // and never again; until then Count is 0 and GetLog returns an empty array.
        if (_log == null)
        {
          _capacity = ApplicationContext.ConfigurationManager.GetValue("PersisterStatementLogCapacity", 1000);
          _log = new Queue<PersisterStatementLogItem>(_capacity);
        }
        else if (_log.Count == _capacity)
          _log.Dequeue();

        _log.Enqueue(obj);
      }
    }
  }
}
