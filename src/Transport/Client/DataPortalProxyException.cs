using System;

namespace JalreZa.Transport.Client
{
    /// <summary>
    /// The proxy could not reach the data portal server, as opposed to a failure on the server.
    /// </summary>
    public sealed class DataPortalProxyException : Exception
    {
        public DataPortalProxyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
