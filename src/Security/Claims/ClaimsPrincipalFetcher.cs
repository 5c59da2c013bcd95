/*
 * Builds an authenticated claims principal from login parameters. It checks that the parameters
 * the identity type needs are present, asks the identity fetcher for the user's ids and the role
 * fetcher for role codes. It then packs ids, custom data and roles into claims. It returns null
 * whenever validation or authentication fails.
 */
using System.Linq;
using System.Security.Claims;

namespace JalreZa.Security.Claims
{
    public sealed class ClaimsPrincipalFetcher
    {
        private IIdentityFetcher _identityFetcher;
        private IIdentityRoleFetcher _identityRoleFetcher;

        public ClaimsPrincipalFetcher(IIdentityFetcher identityFetcher, IIdentityRoleFetcher identityRoleFetcher)
        {
            _identityFetcher = identityFetcher;
            _identityRoleFetcher = identityRoleFetcher;
        }

        public ClaimsPrincipal Fetch(string authenticationScheme, IdentityType identityType, string firstParam, string secondParam)
        {
            bool valid = false;

            // LOGIN needs both values; PIN, EAN, TOKEN and APIKEY need only the first; every other
            // type stays invalid and yields null.
            switch (identityType)
            {
                case IdentityType.LOGIN:
                    valid = !string.IsNullOrEmpty(firstParam) && !string.IsNullOrEmpty(secondParam);
                    break;
                case IdentityType.PIN:
                case IdentityType.EAN:
                case IdentityType.TOKEN:
                case IdentityType.APIKEY:
                    valid = !string.IsNullOrEmpty(firstParam);
                    break;
            }

            if (valid)
            {
                IdentityParams identityParams = new IdentityParams() { IdentityType = identityType, FirstParam = firstParam, SecondParam = secondParam };
                IdentityData identityData = _identityFetcher.Fetch(identityParams);
                if (identityData.IsAuthenticated)
                {
                    // Roles are scoped to the narrowest id present, with int.MinValue meaning
                    // absent: stock, else branch, else owner. For example, an absent stock and
                    // branch 5 give 5.
                    int idState = identityData.IDStock != int.MinValue ? identityData.IDStock : identityData.IDBranch != int.MinValue ? identityData.IDBranch : identityData.IDOwner;
                    Claim[] roleClaims = _identityRoleFetcher.Fetch(identityData.IDUser, idState).Select(i => new Claim(ClaimTypes.Role, i)).ToArray();
                    Claim[] claims = identityData.AddClaims(roleClaims);
                    return new ClaimsPrincipal(new ClaimsIdentity(claims, authenticationScheme));
                }
            }
            return null;
        }
    }
}
