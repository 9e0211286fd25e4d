/*
 * Returns the value stored under a field name in the collection given at construction, or null
 * when the name is absent.
 */
using System.Collections.Specialized;

namespace BLL.Helpers
{
    public class ContentHelper
    {
        private NameValueCollection _FieldNames;

        public ContentHelper(NameValueCollection fieldnames)
        {
            this._FieldNames = fieldnames;
        }

        public string GetCurrentColumn(string fieldname)
        {
            return _FieldNames.Get(fieldname);
        }
    }
}
