/*
 * Sets ApplicationContext.User for a request from cached or freshly resolved credentials, using
 * PrincipalCache with an empty authentication scheme. A cache hit installs the cached principal. A
 * miss logs in through Principal or builds the identity from supplied IdentityData, and only
 * authenticated results are cached.
 */
namespace JalreZa.Security
{
    public sealed class ServiceSupport
    {
        public IDefaultPrincipal Setup(IdentityType identityType, string firstParam, string secondParam)
        {
            return TryGetCached(identityType, firstParam, secondParam) ?? FetchAndCache(identityType, firstParam, secondParam);
        }

        public IDefaultPrincipal Setup(IdentityType identityType, string firstParam, string secondParam, IdentityData identityData)
        {
            return TryGetCached(identityType, firstParam, secondParam) ?? SetupAndCache(identityType, firstParam, secondParam, identityData);
        }

        private IDefaultPrincipal FetchAndCache(IdentityType identityType, string firstParam, string secondParam)
        {
            if (Principal.Login(identityType, firstParam, secondParam))
            {
                // Login has already set ApplicationContext.User, and that principal is what gets
                // cached.
                PrincipalCache.AddPrincipal(identityType, firstParam, secondParam, string.Empty, ApplicationContext.User);
            }
            // On failure this is the unauthenticated principal that Login installed, not null.
            return ApplicationContext.User;
        }

        private IDefaultPrincipal SetupAndCache(IdentityType identityType, string firstParam, string secondParam, IdentityData identityData)
        {
            Principal.SetToAuthenticatedIdentity(identityData);
            // SetToAuthenticatedIdentity leaves an unauthenticated user under the other
            // authentication types, and such a user is not cached.
            if (ApplicationContext.User.Identity.IsAuthenticated)
            {
                PrincipalCache.AddPrincipal(identityType, firstParam, secondParam, string.Empty, ApplicationContext.User);
            }
            return ApplicationContext.User;
        }

        private IDefaultPrincipal TryGetCached(IdentityType identityType, string firstParam, string secondParam)
        {
            // A cached entry that is not an IDefaultPrincipal counts as a miss.
            IDefaultPrincipal principal = PrincipalCache.GetPrincipal(identityType, firstParam, secondParam, string.Empty) as IDefaultPrincipal;
            if (principal != null)
            {
                ApplicationContext.User = principal;
            }
            return principal;
        }
    }
}
