using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Omu.ValueInjecter;

namespace MCMS.Common.Extension
{
    // One page of a sequence (pageIndex is 0-based) with the paging data of the whole sequence.
    public class PagedList<T> : List<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            var all = source as IList<T> ?? source.ToList();
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = all.Count;
            AddRange(all.Skip(pageIndex * pageSize).Take(pageSize));
        }

        internal PagedList(IEnumerable<T> page, int pageIndex, int pageSize, int totalCount)
            : base(page)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; private set; }
        public int PageSize { get; private set; }
        public int TotalCount { get; private set; }
    }

    public static class CommonExtensions
    {
        // null, DBNull and the empty string count as no value.
        public static bool IsNull(this object obj)
        {
            return obj == null || obj is DBNull || (obj is string && ((string)obj).Length == 0);
        }

        public static bool IsNotNull(this object obj)
        {
            return !obj.IsNull();
        }

        public static int ToInt(this Enum value)
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static string FullExceptionMessage(this Exception ex)
        {
            var messages = new List<string>();
            for (var e = ex; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(" -> ", messages);
        }

        // Each row becomes a T; a column fills the writable property of the same name (case-insensitive),
        // DBNull leaves the property at its default.
        public static List<T> ToCollection<T>(this DataTable table) where T : new()
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToList();
            var columns = table.Columns.Cast<DataColumn>()
                .Select(c => new { Column = c, Property = properties.FirstOrDefault(p => string.Equals(p.Name, c.ColumnName, StringComparison.OrdinalIgnoreCase)) })
                .Where(c => c.Property != null)
                .ToList();
            var list = new List<T>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                object item = new T();
                foreach (var c in columns)
                {
                    var value = row[c.Column];
                    if (value is DBNull)
                    {
                        continue;
                    }
                    c.Property.SetValue(item, ConvertTo(value, c.Property.PropertyType));
                }
                list.Add((T)item);
            }
            return list;
        }

        public static PagedList<T> ToPagedList<T>(this IEnumerable<T> source, int pageIndex, int pageSize)
        {
            return new PagedList<T>(source, pageIndex, pageSize);
        }

        public static List<TDest> ToModel<TSource, TDest>(this IEnumerable<TSource> source) where TDest : class, new()
        {
            return source.Select(Map<TSource, TDest>).ToList();
        }

        public static PagedList<TDest> ToModel<TSource, TDest>(this PagedList<TSource> source) where TDest : class, new()
        {
            return new PagedList<TDest>(source.Select(Map<TSource, TDest>), source.PageIndex, source.PageSize, source.TotalCount);
        }

        private static TDest Map<TSource, TDest>(TSource item) where TDest : class, new()
        {
            var model = new TDest();
            model.InjectFrom(item);
            return model;
        }

        private static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (target == typeof(Guid))
            {
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(value.ToString());
            }
            if (target.IsEnum)
            {
                return value is string ? Enum.Parse(target, (string)value) : Enum.ToObject(target, value);
            }
            var converter = TypeDescriptor.GetConverter(target);
            if (value is string && converter.CanConvertFrom(typeof(string)))
            {
                return converter.ConvertFromInvariantString((string)value);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
