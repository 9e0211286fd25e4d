/*
 * Helpers that turn request values into SQL values and names: a string holding "$" is read as a
 * parameter reference and looked up in the caller's collection, and names supplied through
 * parameters come back bracket-quoted.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using MCMS.Common.Extension;

namespace BLL.DataSourceManager
{
    public static class Extension
    {
        /// <summary>
        /// True only for a non-blank string with a "$" anywhere in it, such as "$Id" or "a$b"; any
        /// object that is not a string gives false.
        /// </summary>
        public static bool IsParmetric(this object obj, NameValueCollection inParameters)
        {
            var str = obj as string;

            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            return str.Contains("$");
        }


        /// <summary>
        /// Every "$" is removed to form the key, so "$UserId" reads inParameters["UserId"]. A
        /// missing key, or a value equal to "null" in any letter case, yields null; other values
        /// pass through unchanged.
        /// </summary>
        public static string ToValue(this object obj, NameValueCollection inParameters)
        {
            if (obj.IsNull())
            {
                return null;
            }

            var str = obj.ToString();
            var value = str;

            if (str.IsParmetric(inParameters))
            {
                value = inParameters[str.Replace("$", "")];
            }

            if (value == null)
            {
                return null;
            }

            if (value.ToLower() == "null")
            {
                return null;
            }

            return value;
        }

        // A name that the caller's parameters give goes into the SQL text quoted, so that it stays a name.
        public static string ToName(this object obj, NameValueCollection inParameters)
        {
            var value = obj.ToValue(inParameters);
            if (value == null || !obj.IsParmetric(inParameters))
            {
                return value;
            }

            return value.QuoteName();
        }

        // Each part of a (table.column) name in brackets, a closing bracket doubled.
        public static string QuoteName(this string name)
        {
            // Example: "dbo.My]Tab" gives "[dbo].[My]]Tab]". Brackets already at the ends of a
            // part are trimmed first, so "[dbo]" is not wrapped twice.
            return string.Join(".", name.Split('.').Select(part => "[" + part.Trim('[', ']', ' ').Replace("]", "]]") + "]"));
        }

        public static StringBuilder TrimLast(this StringBuilder builder, int lenght)
        {
            if (builder.Length == 0)
            {
                return builder;
            }

            // lenght must not exceed Length, or Remove throws ArgumentOutOfRangeException; "a,b,"
            // with 1 becomes "a,b,". The same builder is changed in place and returned.
            builder = builder.Remove(builder.Length - lenght, lenght);
            return builder;
        }
    }
}
