/*
 * Process-wide cache of principals keyed by identity type, both credential parameters and
 * authentication scheme, shared by ServiceSupport and ClaimsServiceSupport. Every access locks the
 * dictionary. Each key is added once and never replaced, and when the count exceeds the configured
 * size the entry inserted earliest is evicted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System;

namespace JalreZa.Security
{
    internal static class PrincipalCache
    {
        private static Dictionary<PrincipalKey, IPrincipal> _cache = new Dictionary<PrincipalKey, IPrincipal>();
        private static int _maxCacheSize;

        private static int MaxCacheSize
        {
            get
            {
                // Zero means not yet read. The size comes from the PrincipalCacheSize setting, 100
                // by default, and a configured 0 is read again on every access.
                if (_maxCacheSize == 0)
                {
                    _maxCacheSize = ApplicationContext.ConfigurationManager.GetValue("PrincipalCacheSize", 100);
                }
                return _maxCacheSize;
            }
        }

        public static IPrincipal GetPrincipal(IdentityType identityType, string firstParam, string secondParam, string authenticationScheme)
        {
            PrincipalKey key = new PrincipalKey(identityType, firstParam, secondParam, authenticationScheme);
            lock (_cache)
            {
                IPrincipal principal;
                return _cache.TryGetValue(key, out principal) ? principal : null;
            }
        }

        public static void AddPrincipal(IdentityType identityType, string firstParam, string secondParam, string authenticationScheme, IPrincipal principal)
        {
            PrincipalKey key = new PrincipalKey(identityType, firstParam, secondParam, authenticationScheme);
            lock (_cache)
            {
                // An existing key keeps its first principal and timestamp, so a later add for the
                // same credentials is ignored.
                if (!_cache.ContainsKey(key))
                {
                    _cache.Add(key, principal);

                    if (_cache.Count > MaxCacheSize)
                    {
                        // Eviction picks the smallest insertion timestamp, so removal is first-in
                        // first-out rather than by last use; with the default of 100, adding the
                        // 101st entry drops the oldest.
                        _cache.Remove(_cache.Keys.OrderBy(i => i.Timestamp).First());
                    }
                }
            }
        }

        public static void Clear()
        {
            lock (_cache)
            {
                _cache.Clear();
            }
        }

        private sealed class PrincipalKey
        {
            private readonly IdentityType _identityType;
            private readonly string _firstParam;
            private readonly string _secondParam;
            private readonly string _authenticationScheme;
            /// <summary>
            /// Local clock ticks taken when the key is built; for stored keys this is the insertion
            /// time, and it plays no part in equality.
            /// </summary>
            private readonly long _timestamp;

            public long Timestamp => _timestamp;

            public PrincipalKey(IdentityType identityType, string firstParam, string secondParam, string authenticationScheme)
            {
                _identityType = identityType;
                _firstParam = firstParam;
                _secondParam = secondParam;
                _authenticationScheme = authenticationScheme;
                _timestamp = DateTime.Now.Ticks;
            }

            public override bool Equals(object obj)
            {
                PrincipalKey principalKey = obj as PrincipalKey;
                return principalKey != null
                    && principalKey._identityType == _identityType
                    && principalKey._firstParam == _firstParam
                    && principalKey._secondParam == _secondParam
                    && principalKey._authenticationScheme == _authenticationScheme;
            }

            public override int GetHashCode()
            {
                // Hashes only the type and the first parameter, so keys that differ only in the
                // other fields collide, but Equals still tells them apart.
                return _identityType.GetHashCode() ^ (_firstParam?.GetHashCode() ?? 0);
            }
        }
    }
}
