using JalreZa.Transport.Server;

namespace JalreZa.Transport.Client
{
    public interface IDataPortalProxy : IDataPortalServer
    {
        /// <summary>
        /// Returns true if called server is remote.
        /// </summary>
        bool IsServerRemote { get; }
        /// <summary>
        /// Settable, unlike the read-only IsServerRemote.
        /// </summary>
        string DataPortalKey { get; set; }
    }
}
