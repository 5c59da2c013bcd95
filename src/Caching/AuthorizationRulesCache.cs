/*
 * Keeps AuthorizationRules per user session, where each session holds its own map from object code
 * to rules. Every method reads the session id from ApplicationContext.User at call time, so
 * callers pass only the object code. A single static ReaderWriterLockSlim lets many Get calls run
 * together, while either Set overload runs alone.
 */
using JalreZa.Security;
using System.Collections.Generic;
using System.Threading;

namespace JalreZa.Caching
{
    internal static class AuthorizationRulesCache
    {
        /// <summary>
        /// Dictionary that stores AuthorizationRules per session.
        ///     Key:   session id
        ///     Value: AuthorizationRules by object code
        /// </summary>
        private static Dictionary<int, Dictionary<string, AuthorizationRules>> _cache;
        private static ReaderWriterLockSlim _lock;

        static AuthorizationRulesCache()
        {
            _cache = new Dictionary<int, Dictionary<string, AuthorizationRules>>();
            _lock = new ReaderWriterLockSlim();
        }

        /// <summary>
        /// Returns null when the current session has no map yet or when its map lacks objectCode,
        /// so a caller cannot tell these two misses apart.
        /// </summary>
        public static AuthorizationRules Get(string objectCode)
        {
            var session = ApplicationContext.User.Identity.IDSession;
            _lock.EnterReadLock();
            try
            {
                Dictionary<string, AuthorizationRules> rulesBySession;
                AuthorizationRules rules;
                if (_cache.TryGetValue(session, out rulesBySession) && rulesBySession.TryGetValue(objectCode, out rules))
                {
                    return rules;
                }
                return null;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public static void Set(string objectCode, AuthorizationRules rules)
        {
            var session = ApplicationContext.User.Identity.IDSession;
            _lock.EnterWriteLock();
            try
            {
                Dictionary<string, AuthorizationRules> rulesBySession;
                if (!_cache.TryGetValue(session, out rulesBySession))
                {
                    // The session's inner map is created lazily on the first Set, inside the write
                    // lock, so concurrent writers for the same session cannot both create it.
                    _cache[session] = rulesBySession = new Dictionary<string, AuthorizationRules>();
                }
                rulesBySession[objectCode] = rules;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Replaces the current session's whole map with the given dictionary instance, so any
        /// earlier entries for that session are dropped.
        /// </summary>
        public static void Set(Dictionary<string, AuthorizationRules> rules)
        {
            var session = ApplicationContext.User.Identity.IDSession;
            _lock.EnterWriteLock();
            try
            {
                _cache[session] = rules;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
