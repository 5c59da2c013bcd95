/*
 * Claims principal that also implements IDefaultPrincipal by exposing its identity as an
 * ISessionIdentity; the constructors only pass their arguments to the base class.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Security.Principal;
using System.Runtime.Serialization;

namespace JalreZa.Security.Claims
{
    public sealed class ClaimsPrincipal : System.Security.Claims.ClaimsPrincipal, IDefaultPrincipal
    {
        /// <summary>
        /// The base Identity is the principal's primary identity; the cast throws
        /// InvalidCastException if that identity is not an ISessionIdentity, such as a plain
        /// framework ClaimsIdentity.
        /// </summary>
        ISessionIdentity IDefaultPrincipal.Identity => (ISessionIdentity)Identity;

        #region Ctors

        public ClaimsPrincipal()
        {}

        public ClaimsPrincipal(BinaryReader reader) : base(reader)
        {}

        public ClaimsPrincipal(IIdentity identity) : base(identity)
        {}

        public ClaimsPrincipal(IPrincipal principal) : base(principal)
        {}

        public ClaimsPrincipal(IEnumerable<System.Security.Claims.ClaimsIdentity> identities) : base(identities)
        {}

        private ClaimsPrincipal(SerializationInfo info, StreamingContext context) : base(info, context)
        {}

        #endregion
    }
}
