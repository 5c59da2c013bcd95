/*
 * Resolves a dial object from its code, using the tool dial (code "Dial") as a registry. Each
 * entry of the tool dial names the business type that loads that dial and carries its settings.
 * The tool dial comes from DialCache or, on a miss, is loaded and cached. A requested code is then
 * sent to Dial, ToolModule or a static loader found by reflection, chosen by the entry's BOType.
 * SetupDial then copies the entry's settings onto the result. The sync and async paths follow the
 * same steps, but only the async path serialises loading of the tool dial.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using JalreZa.Caching;

namespace JalreZa.Tools
{
  internal static class DialFactory
  {
    private static readonly string _dialTypeName = typeof(Dial).FullName;
    /// <summary>
    /// Replace swaps every "JalreZa." for "Avalanche.", so "JalreZa.Tools.ToolModule" becomes
    /// "Avalanche.Tools.ToolModule". A BOType matches this branch only when it is written with the
    /// "Avalanche." prefix.
    /// </summary>
    private static readonly string _toolModuleTypeName = typeof(ToolModule).FullName.Replace(
      "JalreZa.", "Avalanche.");

    private const string ToolDialCode = "Dial";
    /// <summary>
    /// This admits one caller at a time into GetToolDialAsync. The sync GetToolDial does not take
    /// it.
    /// </summary>
    private static readonly SemaphoreSlim _toolDialLock = new SemaphoreSlim(1, 1);

    public static IDial Get(string code)
    {
      if (code == null)
        throw new ArgumentNullException(nameof(code));

      IDial dial = null;
      // A cache miss loads the registry and caches it, so later calls skip the fetch.
      var toolDial = (ToolDial)DialCache.GetDial(ToolDialCode) ?? GetToolDial();
      // Asking for the registry's own code returns the tool dial itself, without SetupDial.
      if (code == toolDial.Code)
      {
        dial = toolDial;
      }
      else
      {

      // The indexer scans for an entry with an equal Code and gives null when there is none, which
      // leads to the not-found exception below.
      var toolDialEntry = toolDial[code];

      if (toolDialEntry != null)
      {
        var boType = toolDialEntry.BOType;
        var shouldSetMembers = false;

        // Dial and reflected types take DisplayMember and ValueMember from the entry. ToolModule
        // keeps its own.
        if (boType == _dialTypeName)
        {
          dial = Dial.Get(code);
          shouldSetMembers = true;
        }
        else if (boType == _toolModuleTypeName)
        {
          dial = ToolModule.Get(code);
        }
        else
        {
          // If the type or a matching static Get cannot be found, this gives null and so ends in
          // the not-found exception.
          dial = GetReflected(code, toolDialEntry);
          shouldSetMembers = true;
        }

        if (dial != null)
        {
        SetupDial(dial, toolDialEntry, shouldSetMembers);
        } 
      }
      }


      if (dial == null)
      {
        // This is reached for an unknown code, or when the chosen loader returned null.
        throw new Exception(string.Format("Dial {0} not found.", code));
      }

      return dial;
    }

    public static async Task<IDial> GetAsync(string code)
    {
      if (code == null)
        throw new ArgumentNullException(nameof(code));

      IDial result = null;
      // The first cache check runs without the lock. GetToolDialAsync checks again under the lock,
      // so concurrent callers that miss the cache load the tool dial only once.
      var toolDial = (ToolDial)await DialCache.GetDialAsync(ToolDialCode) ?? 
        await GetToolDialAsync();

      if (code == toolDial.Code)
      {
        result = toolDial;
      }
      else
      {
        var toolDialEntry = toolDial[code];

        if (toolDialEntry != null)
        {
          var boType = toolDialEntry.BOType;
          var shouldSetMembers = false;

          if (boType == _dialTypeName)
          {
            result = await Dial.GetAsync(code);
            shouldSetMembers = true;
          }
          else if (boType == _toolModuleTypeName)
          {
            result = await ToolModule.GetAsync(code);
          }
          else
          {
            result = await GetReflectedAsync(code, toolDialEntry);
            shouldSetMembers = true;
          }

          if (result != null)
          {
            SetupDial(result, toolDialEntry, shouldSetMembers);
          }
        }
      }

      if (result == null)
      {
        throw new Exception(string.Format("Dial {0} not found.", code));
      }
      return result;
    }

    private static void SetupDial(IDial dial, ToolDialEntry toolDialEntry, bool shouldSetMembers)
    {
      // These three settings are copied for every loaded type, ToolModule included.
      dial.IsServerStatic = toolDialEntry.IsServerStatic;
      dial.ClientCache = toolDialEntry.ClientCache;
      dial.Timestamp = toolDialEntry.Timestamp;

      if (shouldSetMembers)
      {
        dial.DisplayMember = toolDialEntry.DisplayMember;
        dial.ValueMember = toolDialEntry.ValueMember;
      }
    }
    private static ToolDial GetToolDial()
    {
      // No lock is taken here, so concurrent sync callers on a cache miss may each load the tool
      // dial and store it.
      var toolDial = ToolDial.Get(ToolDialCode);
      DialCache.SetDial(toolDial);
      return toolDial;
    }

    private static async Task<ToolDial> GetToolDialAsync()
    {
      await _toolDialLock.WaitAsync();
      try
      {
        // This re-checks after taking the lock, because another caller may have filled the cache
        // while this one waited.
        var toolDial = (ToolDial)await DialCache.GetDialAsync(ToolDialCode);

        if (toolDial is null)
        {
          toolDial = await ToolDial.GetAsync(ToolDialCode);
          await DialCache.SetDialAsync(toolDial);
        }
        return toolDial;
      }
      finally
      {
        _toolDialLock.Release();
      }
    }

    private static IDial GetReflected(string code, ToolDialEntry toolDialEntry)
    {
      var (methodInfo, args) = GetMethodInfo("Get", code, toolDialEntry);
      
      return methodInfo?.Invoke(null, args) as IDial;
    }

    private static async Task<IDial> GetReflectedAsync(
      string code, ToolDialEntry toolDialEntry)
    {
      // If there is no GetAsync, or the type is not found, this falls back to the synchronous
      // reflected Get.
      var (methodInfo, args) = GetMethodInfo("GetAsync", code, toolDialEntry);
      if (methodInfo == null)
      {
        return GetReflected(code, toolDialEntry);
      }
      else
      {
        var task = (Task)methodInfo.Invoke(null, args);
        // The result type is known only at run time, so Result is read by reflection. It is read
        // after the await, so the task has completed and any fault has already been rethrown by
        // the await.
        var pi = task.GetType().GetProperty("Result");
        await task.ConfigureAwait(true);
        return (IDial)pi.GetValue(task);
      }
    }

    /// <summary>
    /// Looks for a public static method with the given name, trying three parameter lists in order:
    /// none, (string), then (string, string). It also builds the matching arguments. For a (string,
    /// string) method the arguments are the code and the entry's DataConnectionStringCode.
    /// </summary>
    private static (System.Reflection.MethodInfo, object[]) GetMethodInfo(
      string methodName, string code, ToolDialEntry toolDialEntry)
    {

      var @namespace = "JalreZa";
      var oldNamespace = "Avalanche";
      // Type names registered under the "Avalanche." prefix are mapped to "JalreZa." before
      // loading.
      var type = TypeFactory.GetType(toolDialEntry.BOType.Replace(
        $"{oldNamespace}.", $"{@namespace}."));

      if (type != null)
      {
        var bindingFlags = System.Reflection.BindingFlags.Public
          | System.Reflection.BindingFlags.Static;

        System.Reflection.MethodInfo method = null;
        object[] args = null;

        // For a parameterless match, args stays null, which Invoke accepts for no arguments.
        method = type.GetMethod(
          methodName
          , bindingFlags
          , null
          , Type.EmptyTypes
          , null);

        if (method == null)
        {
          method = type.GetMethod( 
            methodName
            , bindingFlags
            , null
            , new[] { typeof(string) }
            , null);

          if (method == null)
          {
            method = type.GetMethod(
              methodName
              , bindingFlags
              , null
              , new[] { typeof(string), typeof(string) }
              , null);

            // If no two-string overload exists, the method is null. Callers treat that as not
            // found, whatever args holds.
            args = new object[] { code, toolDialEntry.DataConnectionStringCode };
          }
          else
          {
            // A single string goes by its parameter name. A parameter named
            // dataConnectionStringCode (any case) receives the entry's connection code; any other
            // name receives the dial code.
            if (method.GetParameters()[0].Name.Equals(
              "dataConnectionStringCode", StringComparison.OrdinalIgnoreCase))
            {
              args = new object[] { toolDialEntry.DataConnectionStringCode };
            }
            else
            {
              args = new object[] { code };
            }
          }
        }

        return (method, args);
      }
      return (null, null);
    }
  }
}
