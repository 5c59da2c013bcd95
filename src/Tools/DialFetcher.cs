/*
 * Fetches a dial through DialRequest. The single-code overloads can fall back to the cached dial
 * when the call fails with a DataPortalProxyException while DialCache.DialExpiration is set.
 */
using System;
using System.Threading.Tasks;

using JalreZa.Caching;
using JalreZa.Extensions;
using JalreZa.Tools.Requests;
using JalreZa.Transport.Client;

namespace JalreZa.Tools
{
  internal static class DialFetcher
  {
    public static IDial Fetch(string code)
    {
      if (code == null)
        throw new ArgumentNullException(nameof(code));

      IDial dial = null;

      try
      {
        dial = DialRequest.Get(code, null).Result;
      }
      catch (Exception ex)
      {
        var rethrow = true;

        // On such a failure it clears DialExpiration, sets ResetDialExpiration and serves the
        // cached copy. Only the first such failure takes this path until the flag is set again.
        if (DialCache.DialExpiration && ex.FindException<DataPortalProxyException>() != null)
        {
          DialCache.DialExpiration = false;
          DialCache.ResetDialExpiration = true;

          dial = DialCache.GetDial(code);

          // If the cache has nothing, the original exception is rethrown with its stack intact by
          // the bare throw.
          rethrow = (dial == null);
        }
        if (rethrow)
        {
          throw;
        }
      }

      return dial;
    }

    public static async Task<IDial> FetchAsync(string code)
    {
      if (code == null)
        throw new ArgumentNullException(nameof(code));

      IDial dial = null;

      try
      {
        dial = (await DialRequest.GetAsync(code, null)).Result;
      }
      catch (Exception ex)
      {
        var rethrow = true;

        if (DialCache.DialExpiration && ex.FindException<DataPortalProxyException>() != null)
        {
          DialCache.DialExpiration = false;
          DialCache.ResetDialExpiration = true;

          dial = await DialCache.GetDialAsync(code);

          rethrow = (dial == null);
        }
        if (rethrow)
        {
          throw;
        }
      }

      return dial;
    }

    public static async Task<IDial> FetchAsync(string code, DialFilteringCriteria filteringCriteria)
    {
      if (code == null)
        throw new ArgumentNullException(nameof(code));

      // Filtered requests have no cache fallback, so every failure propagates.
      return (await DialRequest.GetAsync(code, filteringCriteria)).Result;
    }
  }
}
