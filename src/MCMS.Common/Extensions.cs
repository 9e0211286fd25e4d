/*
 * Shared helpers: a list that holds one page of a sequence together with the whole sequence's
 * count, null tests that also treat DBNull and the empty string as missing, and the messages of an
 * exception chain joined into one line. It also maps DataTable rows onto objects by column name,
 * and maps objects between types through ValueInjecter; a PagedList mapped this way keeps its
 * total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Omu.ValueInjecter;

namespace MCMS.Common.Extension
{
    // One page of a sequence (pageIndex is 0-based) with the count of the whole sequence.
    public class PagedList<T> : List<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
            : base(source.Skip(pageIndex * pageSize).Take(pageSize))
        {
            // source is enumerated twice: once by the Skip/Take above and once for this count. For
            // example, 45 items with pageIndex 2 and pageSize 20 keep items 40 to 44 and give
            // TotalCount 45.
            TotalCount = source.Count();
        }

        /// <summary>
        /// Wraps a page that is already cut, with a known total, so that mapping a page to another
        /// type keeps the count without enumerating the whole sequence again.
        /// </summary>
        internal PagedList(IEnumerable<T> page, int totalCount)
            : base(page)
        {
            TotalCount = totalCount;
        }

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

        public static string FullExceptionMessage(this Exception ex)
        {
            var messages = new List<string>();
            for (var e = ex; e != null; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(" -> ", messages);
        }

        // Each row becomes a T; a column fills the property of the same name, DBNull leaves it at its default.
        public static List<T> ToCollection<T>(this DataTable table) where T : new()
        {
            var list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                foreach (DataColumn column in table.Columns)
                {
                    var property = typeof(T).GetProperty(column.ColumnName);
                    if (property != null && !(row[column] is DBNull))
                    {
                        // No conversion is done: PropertyInfo.SetValue throws when the column's
                        // value does not fit the property's type, for example an int column on a
                        // string property.
                        property.SetValue(item, row[column]);
                    }
                }
                list.Add(item);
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
            // Only the items of the page are mapped; the total is carried over unchanged.
            return new PagedList<TDest>(source.Select(Map<TSource, TDest>), source.TotalCount);
        }

        private static TDest Map<TSource, TDest>(TSource item) where TDest : class, new()
        {
            var model = new TDest();
            model.InjectFrom(item);
            return model;
        }
    }
}
