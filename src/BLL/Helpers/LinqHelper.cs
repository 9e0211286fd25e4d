/*
 * Adds a case-insensitive wildcard test to strings: only * is special, matching any run of
 * characters, and the whole value must match.
 */
using System;

namespace BLL.Helpers
{
    using System.Text.RegularExpressions;

    public static class LinqHelper
    {
        public static bool Like(this string value, string term)
        {
            var regex = new Regex(String.Format("^{0}$", Regex.Escape(term).Replace(@"\*", ".*")), RegexOptions.IgnoreCase);
            return regex.IsMatch(value ?? String.Empty);
        }
    }
}
