/*
 * Returns a claims principal for the given credentials, taking it from PrincipalCache when present
 * and otherwise fetching it and caching it only if it is authenticated.
 */
namespace JalreZa.Security.Claims
{
    public sealed class ClaimsServiceSupport
    {
        private ClaimsPrincipalFetcher _claimsPrincipalFetcher;

        public ClaimsServiceSupport(ClaimsPrincipalFetcher claimsPrincipalFetcher)
        {
            _claimsPrincipalFetcher = claimsPrincipalFetcher;
        }

        public ClaimsPrincipal Setup(string authenticationScheme, IdentityType identityType, string firstParam, string secondParam)
        {
            // A cached entry that is not a ClaimsPrincipal counts as a miss and triggers a fetch.
            return PrincipalCache.GetPrincipal(identityType, firstParam, secondParam, authenticationScheme) as ClaimsPrincipal ?? FetchAndCache(authenticationScheme, identityType, firstParam, secondParam);
        }

        private ClaimsPrincipal FetchAndCache(string authenticationScheme, IdentityType identityType, string firstParam, string secondParam)
        {
            ClaimsPrincipal claimsPrincipal = _claimsPrincipalFetcher.Fetch(authenticationScheme, identityType, firstParam, secondParam);
            // The base identity reports authenticated only with a non-empty authentication type,
            // so a null result or an empty scheme is never cached and is fetched again next time.
            if (claimsPrincipal?.Identity?.IsAuthenticated == true)
            {
                PrincipalCache.AddPrincipal(identityType, firstParam, secondParam, authenticationScheme, claimsPrincipal);
            }
            return claimsPrincipal;
        }
    }
}
