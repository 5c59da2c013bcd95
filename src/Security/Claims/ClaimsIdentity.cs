/*
 * Extends the framework claims identity with integer session, user, owner, branch and stock ids
 * read from claims, plus free-form custom data held in claims prefixed "Custom:". Each id is
 * parsed from its claim on first access and then cached in a field, so the claim set should be
 * complete before any id is read. A missing id claim reads as int.MinValue, and a missing
 * IDSession also drives the fallback display name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Claims;
using System.Security.Principal;
using JalreZa.Data;

namespace JalreZa.Security.Claims
{
    public sealed class ClaimsIdentity : System.Security.Claims.ClaimsIdentity, ISessionIdentity
    {
        public const string Unknown = "UnknownIdentity";

        /// <summary>
        /// int.MaxValue marks an id that has not been read yet; GetClaimValue replaces it with the
        /// parsed claim value or with int.MinValue.
        /// </summary>
        private int _idUser = int.MaxValue;
        private int _idSession = int.MaxValue;
        private int _idOwner = int.MaxValue;
        private int _idBranch = int.MaxValue;
        private int _idStock = int.MaxValue;

        public override string Name
        {
            get
            {
                // Example: with no IDSession claim the name is "UnknownIdentity"; with IDSession
                // 42 and no name claim it is "42".
                string name = IDSession == int.MinValue ? Unknown : base.Name;
                return string.IsNullOrEmpty(name) ? IDSession.ToString() : name;
            }
        }

        public int IDUser => GetClaimValue(ref _idUser, "IDUser");

        public int IDSession => GetClaimValue(ref _idSession, "IDSession");

        public int IDOwner
        {
            get
            {
                return GetClaimValue(ref _idOwner, "IDOwner");
            }
            // The ids come only from claims, so assigning one is rejected.
            set { throw new NotSupportedException(); }
        }

        public int IDBranch
        {
            get
            {
                return GetClaimValue(ref _idBranch, "IDBranch");
            }
            set { throw new NotSupportedException(); }
        }

        public int IDStock
        {
            get
            {
                return GetClaimValue(ref _idStock, "IDStock");
            }
            set { throw new NotSupportedException(); }
        }

        public bool CanChangeBranch => false;

        public bool CanChangeStock => false;

        public IEnumerable<KeyValuePair<string, string>> GetCustomData()
        {
            // Remove(0, 7) drops the seven characters of "Custom:", so a claim of type
            // "Custom:Theme" yields the key "Theme"; IdentityDataExtensions.AddClaims writes the
            // same prefix.
            return Claims.Where(i => i.Type.StartsWith("Custom:")).Select(i => new KeyValuePair<string, string>(i.Type.Remove(0, 7), i.Value));
        }

        public T GetCustomData<T>(string name)
        {
            string claimType = "Custom:" + name;
            Claim claim = Claims.FirstOrDefault(i => i.Type == claimType);
            if (claim != null && claim.Value != null)
            {
                // The stored string is converted with invariant culture, so "3.5" becomes 3.5 as a
                // double; a value that cannot convert to T throws.
                return (T)Convert.ChangeType(claim.Value, typeof(T), CultureInfo.InvariantCulture);
            }
            return EmptyValues.Get<T>();
        }

        private int GetClaimValue(ref int id, string type)
        {
            // The assignment inside the conditional stores the looked-up value in the caller's
            // field, so later reads skip the claim search. A claim whose value is int.MaxValue
            // looks unread and is parsed again on every access.
            return id == int.MaxValue ? id = GetClaimValue(type) : id;
        }

        private int GetClaimValue(string type)
        {
            Claim claim = Claims.FirstOrDefault(i => i.Type == type);

            // Only the first claim of the type counts, and a non-integer value makes int.Parse
            // throw FormatException.
            if (claim != null)
                return int.Parse(claim.Value, CultureInfo.InvariantCulture);
            else
                return int.MinValue;
        }

        #region Ctors

        public ClaimsIdentity()
        {}

        public ClaimsIdentity(BinaryReader reader) : base(reader)
        {}

        public ClaimsIdentity(IIdentity identity) : base(identity)
        {}

        public ClaimsIdentity(string authenticationType) : base(authenticationType)
        {}

        public ClaimsIdentity(IEnumerable<Claim> claims) : base(claims)
        {}

        public ClaimsIdentity(IEnumerable<Claim> claims, string authenticationType) : base(claims, authenticationType)
        {}

        public ClaimsIdentity(IIdentity identity, IEnumerable<Claim> claims) : base(identity, claims)
        {}

        public ClaimsIdentity(string authenticationType, string nameType, string roleType) : base(authenticationType, nameType, roleType)
        {}

        public ClaimsIdentity(IEnumerable<Claim> claims, string authenticationType, string nameType, string roleType) : base(claims, authenticationType, nameType, roleType)
        {}

        public ClaimsIdentity(IIdentity identity, IEnumerable<Claim> claims, string authenticationType, string nameType, string roleType) : base(identity, claims, authenticationType, nameType, roleType)
        {}

        private ClaimsIdentity(System.Security.Claims.ClaimsIdentity other) : base(other)
        {}

        private ClaimsIdentity(SerializationInfo info) : base(info)
        {}
        
        private ClaimsIdentity(SerializationInfo info, StreamingContext context) : base(info, context)
        {}

        #endregion
    }
}
