/*
 * Turns identity data into the claim list that ClaimsIdentity reads back: fixed id and name claims
 * first, then custom data as "Custom:"-prefixed claims, then the caller's claims.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Claims;

namespace JalreZa.Security.Claims
{
    public static class IdentityDataExtensions
    {
        public static Claim[] AddClaims(this IdentityData identityData, Claim[] claims)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;

            // Ids are written with invariant culture so that ClaimsIdentity's int.Parse reads them
            // back; a null UserName makes the Claim constructor throw.
            Claim[] identityClaims = new Claim[] {
                new Claim("IDSession", identityData.IDSession.ToString(ci)),
                new Claim("IDUser", identityData.IDUser.ToString(ci)),
                new Claim("IDOwner", identityData.IDOwner.ToString(ci)),
                new Claim("IDBranch", identityData.IDBranch.ToString(ci)),
                new Claim("IDStock", identityData.IDStock.ToString(ci)),
                new Claim(ClaimTypes.Name, identityData.UserName)
            };

            // Null CustomData gives no custom claims, and each value becomes its invariant-culture
            // string.
            Claim[] customClaims = identityData.CustomData?.Select(i => new Claim("Custom:" + i.Key, Convert.ToString(i.Value, ci)))?.ToArray() ?? new Claim[] { };

            return identityClaims.Union(customClaims).Union(claims).ToArray();
        }
    }
}
