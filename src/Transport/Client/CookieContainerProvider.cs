using System.Net;

namespace JalreZa.Transport.Client
{
    /// <summary>
    /// Class used to maintain the cookie container
    /// used by data portal proxy objects.
    /// </summary>
    public sealed class CookieContainerProvider
    {
        #region Public Members

        /// <summary>
        /// Gets access to the cookie container for
        /// the application.
        /// </summary>
        public CookieContainer CookieContainer { get; } = new CookieContainer();

        #endregion
    }
}
