 /*
  * Stores named values in static fields, so every instance shares one store; reads take the shared
  * read lock and writes the exclusive write lock, so readers can run together.
  */
 using JalreZa.Data;
 using System.Collections.Concurrent;
 using System.Collections.Generic;
 using System.Threading;

 namespace JalreZa.Application
 {
  internal sealed class ConfigurationManager : IConfigurationManager
  {
   static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

   static Dictionary<string, object> _values = new Dictionary<string, object>();

   public T GetValue<T>(string name)
   {
    var defaultValue = EmptyValues.Get<T>();
    return GetValue(name, defaultValue);
   }

   public T GetValue<T>(string name, T defaultValue)
   {
    _lock.EnterReadLock();
    try
    {
     if (_values.TryGetValue(name, out var result))
     {
      // A stored value of another type makes this cast throw InvalidCastException.
      return (T)result;
     }
     return defaultValue;
    }
    finally
    {
     _lock.ExitReadLock();
    }
   }

   public void SetValue<T>(string name, T value)
   {
    _lock.EnterWriteLock();
    try
    {
     _values[name] = value;
    }
    finally
    {
     _lock.ExitWriteLock();
    }
   }
  }
 }
