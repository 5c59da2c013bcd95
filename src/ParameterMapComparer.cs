/*
 * Supplies the key comparer that ParameterMap hands to its Dictionary base through the shared
 * Instance: keys match only with identical characters, case included, and two nulls count as
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using JalreZa.Serialization;

namespace JalreZa
{
	/// <summary>
    /// Wrapper around a string-based key to manipulate
	/// dictionary keys.
	/// </summary>
	[Serializable]
    internal sealed class ParameterMapComparer : EqualityComparer<string>
	{
        public static ParameterMapComparer Instance { get; private set; } = new ParameterMapComparer();

		#region Constructors

		private ParameterMapComparer()
		{ /* Nothing to do */ }

		private ParameterMapComparer(SerializationInfo info, StreamingContext context)
		{ /* Nothing to do */ }

		#endregion

        #region Public methods

        public override bool Equals(string x, string y)
        {
            if (x == null)
            {
                if (y == null)
                    return true;
                else
                    return false;
            }

            // string.Equals(string) compares ordinally, so "Id" and "id" are different keys, and a
            // null y gives false.
            return x.Equals(y);
        }

        public override int GetHashCode(string obj)
        {
            // Zero for null keeps hashing consistent with Equals, which treats two nulls as one
            // key.
            if (obj == null)
                return 0;

            return obj.GetHashCode();
        }

        #endregion
    }
}
