using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using JalreZa.Serialization;
using JalreZa.Services;
using JalreZa.Transport.Server;
using JalreZa.Transport.Hosts.MobileChannel;
using System.Linq;


namespace JalreZa.Transport.Client
{
  /// <summary>
  /// <see cref="IDataPortalProxy"/> implementation supporting
  /// remote data access using an .NET HttpClient.
  /// </summary>
  /// <remarks>
  /// Transport is via HTTP POST with compressed, serialized content.
  /// </remarks>
  public sealed partial class HttpProxy : IAsyncDataPortalProxy
  {

    #region IDataPortalProxy


    string _dataPortalKey;
    Uri _dataPortalUrl;

    /// <summary>
    /// Gets or sets a key to be used for resolving
    /// the data portal's URL. If this value is <see langword="null"/> or empty (and the DataPortalUrl is <see langword="null"/>)
    /// then <see cref="ApplicationContext.DataPortalUrl"/> will be used to resolve the URL.
    /// </summary>
    public string DataPortalKey
    {
      get { return _dataPortalKey; }
      set
      {
        _dataPortalKey = value;
        // Drop the cached URL so the next DataPortalUrl read resolves it again with the new key.
        _dataPortalUrl = null;
      }
    }

    /// <summary>
    /// Gets the URL of the data portal.
    /// </summary>
    public Uri DataPortalUrl
    {
      // Resolved on first read and then cached until DataPortalKey changes.
      get { return _dataPortalUrl ?? (_dataPortalUrl = ApplicationContext.DataPortalUrl[_dataPortalKey]); }
    }

    /// <summary>
    /// Gets a boolean value indicating whether the server
    /// is remote from the client.
    /// </summary>
    public bool IsServerRemote => true;


    /// <summary>
    /// Zero or negative leaves the HttpClient default timeout in place. The value is applied only
    /// when the shared client is first created.
    /// </summary>
    int _timeoutInMilliseconds;

    /// <summary>
    /// Gets/sets the time (ms) to wait for server response.
    /// </summary>
    public int Timeout
    {
      get { return _timeoutInMilliseconds; }
      set { _timeoutInMilliseconds = value; }
    }
    #endregion

    /// <summary>
    /// Creates a new object.
    /// </summary>
    /// <param name="objectType">Type of business object to create.</param>
    /// <param name="criteria">Criteria object describing business object.</param>
    /// <param name="context"></param>
    /// <returns>A populated business object.</returns>
    public DataPortalResult Create(Type objectType, object criteria, DataPortalContext context)
    {
      // Blocks on the async call. Failures arrive wrapped in AggregateException rather than thrown
      // directly.
      return CreateAsync(objectType, criteria, context).Result;
    }

    /// <summary>
    /// Gets an existing object.
    /// </summary>
    /// <param name="objectType">Type of business object to fetch.</param>
    /// <param name="criteria">Criteria object describing which object to retrieve.</param>
    /// <param name="context"></param>
    /// <returns>A populated business object.</returns>
    public DataPortalResult Fetch(Type objectType, object criteria, DataPortalContext context)
    {
      return FetchAsync(objectType, criteria, context).Result;
    }

    /// <summary>
    /// Executes a server-side command.
    /// </summary>
    /// <param name="obj">Object containing the properties describing the command.</param>
    /// <param name="criteria">Criteria object describing which command object to retrieve.</param>
    /// <param name="context"></param>
    /// <returns>A result object containing the properties that were
    /// marked to be returned.</returns>
    public DataPortalResult Execute(object obj, object criteria, DataPortalContext context)
    {
      return ExecuteAsync(obj, criteria, context).Result;
    }

    /// <summary>
    /// Updates a business object.
    /// </summary>
    /// <param name="obj">The business object to update.</param>
    /// <param name="context"></param>
    /// <returns>The updated business object.</returns>
    public DataPortalResult Update(object obj, DataPortalContext context)
    {
      return UpdateAsync(obj, context).Result;
    }

    /// <summary>
    /// Deletes a business object from the database.
    /// </summary>
    /// <param name="objectType">Type of business object to delete.</param>
    /// <param name="criteria">Criteria object describing which object to delete.</param>
    /// <param name="context"></param>
    /// <returns>A result object containing the refreshed object values.</returns>
    public DataPortalResult Delete(Type objectType, object criteria, DataPortalContext context)
    {
      return DeleteAsync(objectType, criteria, context).Result;
    }


    /// <summary>
    /// The client is static, so the first proxy to send decides the cookie container and timeout
    /// for all later instances. Later Timeout changes have no effect.
    /// </summary>
    private HttpClient GetClient()
    {
      if (_httpClient == null)
      {
        var cookieContainerProvider = ServiceProvider.GetService<CookieContainerProvider>();
        var cookieContainer = cookieContainerProvider?.CookieContainer;
        _httpClient = cookieContainer == null ? new HttpClient() : new HttpClient(new HttpClientHandler() { CookieContainer = cookieContainer });

        if (Timeout > 0)
          _httpClient.Timeout = TimeSpan.FromMilliseconds(Timeout);
      }

      return _httpClient;
    }

    private HttpRequestMessage GetRequest(string operation, byte[] content)
    {
      // A relative reference that holds only a query keeps the base path and replaces its query.
      // For example, a base ending in /portal becomes /portal?operation=fetch.
      var url = new Uri(DataPortalUrl, "?operation=" + operation);
      return new HttpRequestMessage(HttpMethod.Post, url)
      {
        Content = new ByteArrayContent(content)
      };
    }


    private static ISerializationFormatter GetFormatter()
    {
      return ServiceProvider.GetService<ISerializationFormatter>();
    }


    private static HttpClient _httpClient;

    private void HandleUnauthorized()
    {
      var cookieContainerProvider = ServiceProvider.GetService<CookieContainerProvider>();
      var cookieContainer = cookieContainerProvider?.CookieContainer;
      // Authority keeps scheme, host and port only, so this matches cookies stored for the server
      // root. Expired cookies are dropped by the container.
      var cookies = cookieContainer?.GetCookies(new Uri(DataPortalUrl.GetLeftPart(UriPartial.Authority)));
      if (cookies?.Count > 0)
        foreach (var cookie in cookies.Cast<Cookie>())
          cookie.Expired = true;
    }

    private static byte[] Serialize(object obj)
    {
      byte[] result;
      if (obj != null)
      {
        using (var stream = new MemoryStream())
        {
          // The GZip stream must be disposed before ToArray. Disposing writes the compressed
          // trailer, and without it the server would get truncated data.
          using (var zipStream = new GZipStream(stream, CompressionMode.Compress))
            GetFormatter().Serialize(zipStream, obj);
          result = stream.ToArray();
        }
      }
      else
        return null;
      return result;
    }

    private static object Deserialize(byte[] buffer)
    {
      // Mirrors Serialize: the body must be GZip-compressed output of the same formatter.
      if (buffer != null)
        using (var stream = new MemoryStream(buffer))
        using (var zipStream = new GZipStream(stream, CompressionMode.Decompress))
          return GetFormatter().Deserialize(zipStream);
      return null;
    }
  }
}
