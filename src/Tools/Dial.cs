/*
 * Dial is the general dial whose entries are DialEntry objects. Get and GetAsync build the
 * criteria from a dial code. On the server they create the dial and run the base Fetch in-process;
 * anywhere else they hand the criteria to DataPortal. GetGetChildMethod gives the base Fetch the
 * factory it uses to turn each fetched row into a DialEntry.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using JalreZa.Transport.Server;
using JalreZa.Transport.Client;


namespace JalreZa.Tools
{
  [Serializable]
  public sealed class Dial : DialBase<Dial, DialEntry>
  {
    /// <summary>
    /// This overrides the base placeholder, which returns null. Because the entry is also added to
    /// this list, the base AddNullEntry gets a real entry it can fill in.
    /// </summary>
    public override IDialEntry GetNewEntry()
    {
      var newEntry = DialEntry.Get();
      Add(newEntry);
      return newEntry;
    }

    internal static Dial Get(string code)
    {
      var criteria = new Criteria(code);

      if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
      {
        var dial = new Dial();
        dial.Fetch(criteria);
        return dial;
      }
      else
      {
        return DataPortal.Fetch<Dial>(criteria);
      }
    }

    internal static Task<Dial> GetAsync(string code)
    {
      var criteria = new Criteria(code);

      if(ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
      {
        // Task.Run moves the blocking Fetch onto the thread pool, so the caller gets a task it can
        // await.
        return Task.Run(() =>
        {
          var dial = new Dial();
          dial.Fetch(criteria);
          return dial;
        });
      }
      else
      {
        return DataPortal.FetchAsync<Dial>(criteria);
      }
    }

    #region Constructors

    /// <summary>
    /// This is reached by Get and GetAsync, and by Activator.CreateInstance(GetType(), true) in the
    /// base shallow copy, which asks for non-public constructors.
    /// </summary>
    private Dial() { /* Prevent direct creation */ }

    #endregion

    #region Serialization

    private Dial(SerializationInfo info, StreamingContext context) : base(info, context)
    {
      // serialization succeeded; return
      return;
    }

    #endregion

    #region Child Data Methods

    /// <summary>
    /// The base Fetch passes this delegate along, so that each fetched DataMap becomes one
    /// DialEntry.
    /// </summary>
    protected override Func<Data.DataMap, DialEntry> GetGetChildMethod()
    {
      return DialEntry.Get;
    }
    #endregion
  }
}
