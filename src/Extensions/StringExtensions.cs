/*
 * Removes every char for which char.IsWhiteSpace is true, so " a b\t" becomes "ab". Null, empty or
 * whitespace-free input is returned as the same instance.
 */
using System;
using System.Linq;

namespace JalreZa.Extensions
{
    public static class StringExtensions
    {
        public static string RemoveWhitespace(this string s)
        {
            if (!string.IsNullOrEmpty(s) && s.Any(i => char.IsWhiteSpace(i)))
            {
                return new string(s.Where(i => !char.IsWhiteSpace(i)).ToArray());
            }
            return s;
        }
    }
}
