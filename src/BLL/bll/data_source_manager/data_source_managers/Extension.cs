using System.Collections.Specialized;
using System.Text;
using MCMS.Common.Extension;

namespace BLL.DataSourceManager
{
    public static class Extension
    {
        public static bool IsParmetric(this object obj, NameValueCollection inParameters)
        {
            var str = obj as string;

            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            return str.Contains("$");
        }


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

        public static StringBuilder TrimLast(this StringBuilder builder, int lenght)
        {
            if (builder.Length == 0)
            {
                return builder;
            }

            builder = builder.Remove(builder.Length - lenght, lenght);
            return builder;
        }
    }
}
