/*
 * Carries login inputs to IIdentityFetcher. Strings default to empty and IDBranch to int.MinValue,
 * the absent marker used by the fetchers, so unset values can still be passed as procedure
 * parameters.
 */
using JalreZa.Data;

namespace JalreZa.Security
{
    public sealed class IdentityParams
    {
        public IdentityType IdentityType { get; set; }

        public string FirstParam { get; set; } = string.Empty;

        public string SecondParam { get; set; } = string.Empty;

        public int IDBranch { get; set; } = int.MinValue;

        public string IP { get; set; } = string.Empty;

        public string HostName { get; set; } = string.Empty;

        public string SystemInfo { get; set; } = string.Empty;
    }
}
