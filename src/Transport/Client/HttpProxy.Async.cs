using System;
using System.Net.Http;
using System.Threading.Tasks;
using JalreZa.Services;
using JalreZa.Serialization;
using JalreZa.Transport.Server;
using JalreZa.Transport.Hosts.MobileChannel;
using System.Linq;
using JalreZa.Properties;

namespace JalreZa.Transport.Client
{
  public partial class HttpProxy
  {
    #region IDataPortalProxy / Async

    /// <summary>
    /// Creates a new object.
    /// </summary>
    /// <param name="objectType">Type of business object to create.</param>
    /// <param name="criteria">Criteria object describing business object.</param>
    /// <param name="context"></param>
    /// <returns>A populated business object.</returns>
    public async Task<DataPortalResult> CreateAsync(Type objectType, object criteria, DataPortalContext context)
    {
      object response = null;
      try
      {
        var request = new CreateRequest(objectType, criteria, context);
        var buffer = Serialize(request);
        var client = GetClient();
        using (var httpRequest = GetRequest("create", buffer))
        using (var httpResponse = await client.SendAsync(httpRequest).ConfigureAwait(false))
        {
          // Must run before EnsureSuccessStatusCode. Otherwise a 401 would surface as
          // HttpRequestException and be wrapped as a proxy error, and the Unauthorized handler
          // would never clear cookies.
          httpResponse.CheckUnauthorizedStatusCode();
          httpResponse.EnsureSuccessStatusCode();
          // The request buffer is no longer needed, so the variable is reused for the compressed
          // response body.
          buffer = await httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
          response = Deserialize(buffer);
        }
      }

      catch (AvalancheException ex) when (ex.ErrorCode == "Unauthorized")
      {
        // Clear Identity cookie on client
        HandleUnauthorized();
        // Rethrow the original exception unchanged, so callers can still match ErrorCode
        // "Unauthorized" after the cookies are cleared.
        throw;
      }
      catch (HttpRequestException e)
      {
        // Connection and non-success status failures reach the caller only as
        // DataPortalProxyException, with the transport error kept as the inner exception.
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      catch (TaskCanceledException e)
      {
        // HttpClient reports an elapsed Timeout as TaskCanceledException, so a timeout becomes the
        // same proxy error as a failed connection.
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }


      // A successful HTTP status can still carry a server-side failure, sent back as a serialized
      // exception object. It is thrown here, outside the try, so it is not remapped to a proxy
      // error.
      if (response is Exception)
        throw ((Exception)response);

      // A null body gives a null result. Any other non-exception type throws InvalidCastException.
      return (DataPortalResult)response;
    }

    /// <summary>
    /// Gets an existing object.
    /// </summary>
    /// <param name="objectType">Type of business object to fetch.</param>
    /// <param name="criteria">Criteria object describing which object to retrieve.</param>
    /// <param name="context"></param>
    /// <returns>A populated business object.</returns>
    public async Task<DataPortalResult> FetchAsync(Type objectType, object criteria, DataPortalContext context)
    {
      object response = null;
      try
      {
        // Same steps as CreateAsync. The operation name "fetch" in the query string selects the
        // server handler.
        var buffer = Serialize(new FetchRequest(objectType, criteria, context));
        var client = GetClient();
        using (var httpRequest = GetRequest("fetch", buffer))
        using (var httpResponse = await client.SendAsync(httpRequest).ConfigureAwait(false))
        {
          httpResponse.CheckUnauthorizedStatusCode();
          httpResponse.EnsureSuccessStatusCode();
          buffer = await httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
          response = Deserialize(buffer);

        }
      }
      catch (AvalancheException ex) when (ex.ErrorCode == "Unauthorized")
      {
        // Clear Identity cookie on client
        HandleUnauthorized();
        throw;
      }
      catch (HttpRequestException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      catch (TaskCanceledException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      if (response is Exception)
        throw ((Exception)response);
      return (DataPortalResult)response;
    }

    /// <summary>
    /// Executes a server-side command.
    /// </summary>
    /// <param name="obj">Object containing the properties describing the command.</param>
    /// <param name="criteria">Criteria object describing which command object to retrieve.</param>
    /// <param name="context"></param>
    /// <returns>A result object containing the properties that were
    /// marked to be returned.</returns>
    public async Task<DataPortalResult> ExecuteAsync(object obj, object criteria, DataPortalContext context)
    {
      object response = null;
      try
      {
        // The command object travels with its criteria. The returned result carries the properties
        // marked to be returned.
        var buffer = Serialize(new ExecuteRequest(obj, criteria, context));
        var client = GetClient();
        using (var httpRequest = GetRequest("execute", buffer))
        using (var httpResponse = await client.SendAsync(httpRequest).ConfigureAwait(false))
        {
          httpResponse.CheckUnauthorizedStatusCode();
          httpResponse.EnsureSuccessStatusCode();
          buffer = await httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
          response = Deserialize(buffer);
        }
      }
      catch (AvalancheException ex) when (ex.ErrorCode == "Unauthorized")
      {
        // Clear Identity cookie on client
        HandleUnauthorized();
        throw;
      }
      catch (HttpRequestException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      catch (TaskCanceledException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      if (response is Exception)
        throw ((Exception)response);
      return (DataPortalResult)response;
    }

    /// <summary>
    /// Updates a business object.
    /// </summary>
    /// <param name="obj">The business object to update.</param>
    /// <param name="context"></param>
    /// <returns>The updated business object.</returns>
    public async Task<DataPortalResult> UpdateAsync(object obj, DataPortalContext context)
    {
      object response = null;
      try
      {
        // The whole business object is serialized, so the request size grows with the object
        // graph.
        var buffer = Serialize(new UpdateRequest(obj, context));
        var client = GetClient();
        using (var httpRequest = GetRequest("update", buffer))
        using (var httpResponse = await client.SendAsync(httpRequest).ConfigureAwait(false))
        {
          httpResponse.CheckUnauthorizedStatusCode();
          httpResponse.EnsureSuccessStatusCode();
          buffer = await httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
          response = Deserialize(buffer);
        }
      }
      catch (AvalancheException ex) when (ex.ErrorCode == "Unauthorized")
      {
        // Clear Identity cookie on client
        HandleUnauthorized();
        throw;
      }
      catch (HttpRequestException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      catch (TaskCanceledException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }

      if (response is Exception)
        throw ((Exception)response);
      return (DataPortalResult)response;
    }

    /// <summary>
    /// Deletes a business object from the database.
    /// </summary>
    /// <param name="objectType">Type of business object to delete.</param>
    /// <param name="criteria">Criteria object describing which object to delete.</param>
    /// <param name="context"></param>
    /// <returns>A result object containing the refreshed object values.</returns>
    public async Task<DataPortalResult> DeleteAsync(Type objectType, object criteria, DataPortalContext context)
    {
      object response = null;
      try
      {
        // Same steps as CreateAsync, with operation "delete".
        var request = new DeleteRequest(objectType, criteria, context);
        var buffer = Serialize(request);
        var client = GetClient();
        using (var httpRequest = GetRequest("delete", buffer))
        using (var httpResponse = await client.SendAsync(httpRequest).ConfigureAwait(false))
        {
          httpResponse.CheckUnauthorizedStatusCode();
          httpResponse.EnsureSuccessStatusCode();
          buffer = await httpResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
          response = Deserialize(buffer);
        }
      }
      catch (AvalancheException ex) when (ex.ErrorCode == "Unauthorized")
      {
        // Clear Identity cookie on client
        HandleUnauthorized();
        throw;
      }
      catch (HttpRequestException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      catch (TaskCanceledException e)
      {
        throw new DataPortalProxyException(Resources.DataPortalProxyException, e);
      }
      if (response is Exception)
        throw ((Exception)response);
      return (DataPortalResult)response;
    }

    #endregion
  }
}
