/*
 * Turns an HTTP 401 response into an AvalancheException coded "Unauthorized"; the proxy calls this
 * before EnsureSuccessStatusCode, so callers see that code instead of a generic HTTP error.
 */
using System.Net;
using System.Net.Http;

namespace JalreZa.Transport.Client
{
  internal static class HttpResponseMessageExtensions
  {
    public static void CheckUnauthorizedStatusCode(this HttpResponseMessage httpResponse)
    {
      if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
        throw new AvalancheException(Properties.Resources.DataPortalUnauthorizedException, "Unauthorized", ExceptionReportMode.Never);
    }
  }
}
