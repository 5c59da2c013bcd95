/*
 * Plain data carrier between an IIdentityFetcher result and Identity, or a snapshot of any
 * ISessionIdentity. Its defaults match an unloaded Identity: IDs at int.MinValue, an empty name
 * and an empty custom data map.
 */
using System;
using System.Linq;

namespace JalreZa.Security
{
    public sealed class IdentityData
    {
        public bool IsAuthenticated { get; set; }
        public int IDUser { get; set; } = int.MinValue;
        public int IDSession { get; set; } = int.MinValue;
        public int IDOwner { get; set; } = int.MinValue;
        public int IDBranch { get; set; } = int.MinValue;
        public int IDStock { get; set; } = int.MinValue;
        public string UserName { get; set; } = string.Empty;
        public ParameterMap CustomData { get; set; } = new ParameterMap();

        public IdentityData()
        {
        }

        /// <summary>
        /// UserName receives Name, which for an Identity may be its fallback (Unknown or the
        /// session ID). Custom values arrive as the strings GetCustomData returns, not in their
        /// original types.
        /// </summary>
        public IdentityData(ISessionIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException(nameof(identity));

            this.IsAuthenticated = identity.IsAuthenticated;
            this.IDUser = identity.IDUser;
            this.IDSession = identity.IDSession;
            this.IDOwner = identity.IDOwner;
            this.IDBranch = identity.IDBranch;
            this.IDStock = identity.IDStock;
            this.UserName = identity.Name;
            this.CustomData = new ParameterMap(identity
                .GetCustomData()
                .ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value));
        }
    }
}
