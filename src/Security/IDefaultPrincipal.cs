using System.Security.Principal;

namespace JalreZa.Security
{
    /// <summary>
    /// This is app specific contract for principal that
    /// needs custom session identity. 
    /// </summary>
    public interface IDefaultPrincipal : IPrincipal 
    {
        /// <summary>
        /// Hides IPrincipal.Identity with an ISessionIdentity-typed version, so implementers supply
        /// both.
        /// </summary>
        ISessionIdentity Identity{ get; }
    }
}
