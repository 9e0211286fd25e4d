/*
 * Manages lists whose items live in tables created at run time: each list has a live table and a
 * History table with the same columns plus BundleGuid. ListBSO creates that pair and reads the
 * newest version of each item; ListColumnBSO keeps the ListColumn rows and both tables' columns in
 * step inside one transaction. ListSql checks identifiers before they are concatenated into SQL
 * and maps column type codes to SQL and CLR types. The remaining BSOs add ordered reads mapped to
 * view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;

namespace MCMS.BOL
{
    public class ListBSO : BaseBSO<MList>
    {
        // Creates the list's live table [tableName] and its version table [tableNameHistory] with the system
        // columns InsertList describes; a lookup list (type 3) also gets Value.
        public void CreateNewTable(string tableName, int type)
        {
            // Table names cannot be passed as SQL parameters, so the name is checked before it is
            // spliced into the DDL; an invalid name throws ArgumentException and nothing is
            // created.
            ListSql.CheckName(tableName);
            // Both tables share this column list, including an IDENTITY Id each, so History rows
            // are numbered independently of live rows; for type 3 the Value column is added to
            // both.
            var columns = "[Id] int IDENTITY(1,1) PRIMARY KEY, [ContentId] uniqueidentifier NOT NULL, [SiteLanguageId] uniqueidentifier NULL, "
                + "[Title] nvarchar(256) NULL, [Slug] nvarchar(256) NULL, [CreatedBy] uniqueidentifier NULL, [CreateDate] datetime NULL, "
                + "[UpdatedBy] uniqueidentifier NULL, [UpdateDate] datetime NULL" + (type == 3 ? ", [Value] nvarchar(max) NULL" : "");
            Context.Database.ExecuteSqlCommand(
                "CREATE TABLE [" + tableName + "] (" + columns + ")\n"
                + "CREATE TABLE [" + tableName + "History] (" + columns + ", [BundleGuid] uniqueidentifier NOT NULL)");
        }

        public List<ListColumnViewModel> GetListColumnByListIdByTypeId(int listId, int typeId)
        {
            // Filtering and ordering by SortOrder run in SQL; the mapping through
            // ListSql.ToViewModel runs in memory after the first ToList.
            return Context.ListColumns.Where(c => c.ListId == listId && c.Type == typeId).OrderBy(c => c.SortOrder).ToList()
                .Select(ListSql.ToViewModel).ToList();
        }

        // ContentId and Title of the latest version of each item of the list, in the language with this slug.
        public List<ListForeignKeyValueViewModel> GetForeignKeyValuessByListName(string listName, string defaultLanguage)
        {
            ListSql.CheckName(listName);
            var history = "[" + listName + "History]";
            // The innermost query takes the highest History Id per ContentId, the item's newest
            // version row; that row's BundleGuid then selects every History row saved in the same
            // bundle, which is filtered to the language with the given slug and to contents not
            // marked deleted. Example: item A has rows 4 (bundle X) and 6 and 7 (bundle Y,
            // languages tr and en); Max(Id) is 7, bundle Y is chosen, and for slug tr row 6 is
            // returned.
            return Context.Database.SqlQuery<ListForeignKeyValueViewModel>(
                "SELECT h.ContentId, h.Title FROM " + history + " h\n"
                + "INNER JOIN (SELECT " + history + ".BundleGuid FROM " + history + "\n"
                + "    INNER JOIN (SELECT Max(Id) AS Id FROM " + history + " GROUP BY ContentId) m ON m.Id = " + history + ".Id) b ON b.BundleGuid = h.BundleGuid\n"
                + "INNER JOIN [Content] c ON c.Id = h.ContentId\n"
                + "WHERE c.IsDeleted = 0 AND h.SiteLanguageId IN (SELECT ContentId FROM [SiteLanguage] WHERE Slug = @p0)\n"
                + "ORDER BY h.Title",
                defaultLanguage ?? "").ToList();
        }
    }

    public class ListColumnBSO : BaseBSO<ListColumn>
    {
        // Writes the column rows and shapes the list's two tables as each row's RowState says, in one transaction.
        // Returns false, changing nothing, when a field name is not an identifier or a system column would be
        // renamed or removed.
        public bool updateListColumns(List<ListColumnViewModel> columns)
        {
            // The first pass only validates and looks up stored rows, so a bad column anywhere in
            // the list returns false before any table or row is touched.
            var work = new List<Tuple<ColumnState, ListColumnViewModel, ListColumn>>();
            foreach (var column in columns)
            {
                ColumnState state;
                // A missing or unrecognised RowState is skipped like Unchanged rather than
                // rejected.
                if (!Enum.TryParse(column.RowState, out state) || state == ColumnState.Unchanged)
                {
                    continue;
                }
                // Only Modified and Deleted need the stored row: its old FieldName drives renames
                // and drops, and its IsSystem flag is checked below.
                var stored = state == ColumnState.Modified || state == ColumnState.Deleted ? Find(c => c.Id == column.Id) : null;
                // Rejected are a FieldName that is not an identifier (for every state, Deleted
                // included), a Modified or Deleted row whose Id is not stored, and any rename or
                // removal of a system column. Example: a stored system column Title sent as
                // Modified with FieldName Heading returns false; sent with FieldName Title it
                // passes.
                if (!ListSql.IsName(column.FieldName)
                    || ((state == ColumnState.Modified || state == ColumnState.Deleted) && stored == null)
                    || (stored != null && stored.IsSystem && (state == ColumnState.Deleted || stored.FieldName != column.FieldName)))
                {
                    return false;
                }
                work.Add(Tuple.Create(state, column, stored));
            }

            InTransaction(() =>
            {
                foreach (var item in work)
                {
                    var column = item.Item2;
                    var stored = item.Item3;
                    var entity = ListSql.ToEntity(column);
                    // NewTable rows only add the ListColumn row and send no DDL, so no table name
                    // is looked up; every other state needs it, and Single throws when ListId has
                    // no list, leaving the transaction uncommitted.
                    var table = item.Item1 == ColumnState.NewTable
                        ? null
                        : Context.Set<MList>().Where(l => l.Id == column.ListId).Select(l => l.TableName).Single();
                    switch (item.Item1)
                    {
                        case ColumnState.NewTable:
                            Set.Add(entity);
                            break;
                        case ColumnState.Added:
                            // Added columns are always nullable, so existing rows in both tables
                            // need no value.
                            Alter(table, "ADD [" + entity.FieldName + "] " + ListSql.SqlType(entity) + " NULL");
                            Set.Add(entity);
                            break;
                        case ColumnState.Modified:
                            // sp_rename acts on one table at a time, so the live and History
                            // columns are renamed separately; the type change below then uses the
                            // new name.
                            if (stored.FieldName != entity.FieldName)
                            {
                                Rename(table, stored.FieldName, entity.FieldName);
                                Rename(table + "History", stored.FieldName, entity.FieldName);
                            }
                            // System columns keep their SQL type, though SetValues below still
                            // writes the incoming values to their row. Example: a user type-1
                            // column going from MaxLength 100 to 200 compares nvarchar(100) with
                            // nvarchar(200) and is altered; going from 5000 to 8000 both give
                            // nvarchar(max) and no ALTER is sent.
                            if (!stored.IsSystem && ListSql.SqlType(stored) != ListSql.SqlType(entity))
                            {
                                Alter(table, "ALTER COLUMN [" + entity.FieldName + "] " + ListSql.SqlType(entity) + " NULL");
                            }
                            // SetValues copies the incoming values onto the tracked stored entity,
                            // so SaveChanges updates that row instead of attaching a second
                            // instance with the same key.
                            Context.Entry(stored).CurrentValues.SetValues(entity);
                            break;
                        case ColumnState.Deleted:
                            // The column dropped is the stored name, not the incoming FieldName;
                            // ListRelation rows that reference the column are removed along with
                            // the column row.
                            Alter(table, "DROP COLUMN [" + stored.FieldName + "]");
                            var relations = Context.Set<ListRelation>();
                            relations.RemoveRange(relations.Where(r => r.ListColumnId == stored.Id).ToList());
                            Set.Remove(stored);
                            break;
                    }
                }
                // One SaveChanges writes all row changes after every DDL statement has run; both
                // go through the transaction InTransaction opened on the context, or the caller's.
                Context.SaveChanges();
            });
            return true;
        }

        // The same change on the live table and on its History table.
        private void Alter(string table, string change)
        {
            Context.Database.ExecuteSqlCommand("ALTER TABLE [" + table + "] " + change);
            Context.Database.ExecuteSqlCommand("ALTER TABLE [" + table + "History] " + change);
        }

        private void Rename(string table, string oldName, string newName)
        {
            // The old name is qualified with the dbo schema and the table; the new name is passed
            // bare, as sp_rename expects for the target name.
            Context.Database.ExecuteSqlCommand("EXEC sp_rename N'[dbo].[" + table + "].[" + oldName + "]', N'" + newName + "', N'COLUMN'");
        }
    }

    public class ListRelationBSO : BaseBSO<ListRelation>
    {
    }

    public class ListPermissionBSO : BaseBSO<ListPermission>
    {
        public List<ListPermissionViewModel> GetListPermissionViewModels(int listId)
        {
            return GetList(p => p.ListId == listId, p => p.Id).ToModel<ListPermission, ListPermissionViewModel>();
        }
    }

    public class ListWorkflowBSO : BaseBSO<ListWorkflow>
    {
        public ListWorkflowViewModel GetListWorkflowById(int id)
        {
            var workflow = Find(w => w.Id == id);
            // A missing id gives null rather than an empty view model; InjectFrom copies the
            // same-named properties.
            return workflow == null ? null : (ListWorkflowViewModel)new ListWorkflowViewModel().InjectFrom(workflow);
        }

        public List<ListWorkflowViewModel> GetListWorkflowViewModels(int listId)
        {
            // Steps come back ascending by Order.
            return GetList(w => w.ListId == listId, w => w.Order).ToModel<ListWorkflow, ListWorkflowViewModel>();
        }
    }

    public class ContentBSO : BaseBSO<Content>
    {
        public ContentViewModel GetContentById(Guid id)
        {
            var content = Find(c => c.Id == id);
            return content == null ? null : (ContentViewModel)new ContentViewModel().InjectFrom(content);
        }
    }

    // List tables: names, column types and the column row mapping (IsUnlimited vs. IsUnLimited is copied by hand).
    internal static class ListSql
    {
        /// <summary>
        /// A letter or underscore, then up to 99 letters, digits or underscores: at most 100
        /// characters and no bracket, space or quote that could close the [..] quoting in the
        /// concatenated SQL. Example: News_2 passes; 2News and News-1 fail.
        /// </summary>
        private static readonly Regex Name = new Regex("^[A-Za-z_][A-Za-z0-9_]{0,99}$");

        public static bool IsName(string name)
        {
            return name != null && Name.IsMatch(name);
        }

        public static void CheckName(string name)
        {
            if (!IsName(name))
            {
                throw new ArgumentException("Geçersiz tablo adı: " + name);
            }
        }

        // The SQL type of a user column of the given Type code.
        public static string SqlType(ListColumn column)
        {
            switch (column.Type)
            {
                case 1:
                    // Example: MaxLength 300 gives nvarchar(300), while null, 0, 5000 or
                    // IsUnlimited give nvarchar(max), since nvarchar(n) accepts n only up to 4000.
                    return column.IsUnlimited || column.MaxLength == null || column.MaxLength <= 0 || column.MaxLength > 4000
                        ? "nvarchar(max)"
                        : "nvarchar(" + column.MaxLength + ")";
                case 9:
                case 22:
                case 23:
                    return "datetime";
                case 17:
                    return "nvarchar(256)";
                case 19:
                    // DecimalDigitCount is clamped into 0..18 so the scale never exceeds the
                    // precision: 25 gives decimal(18, 18) and -3 gives decimal(18, 0).
                    return "decimal(18, " + Math.Min(Math.Max(column.DecimalDigitCount, 0), 18) + ")";
                case 21:
                    return "int";
                case 25:
                    return "bit";
                case 26:
                    return column.IsStoredInDb ? "varbinary(max)" : "nvarchar(512)";
                default:
                    return "nvarchar(max)";
            }
        }

        public static ListColumn ToEntity(ListColumnViewModel model)
        {
            var entity = (ListColumn)new ListColumn().InjectFrom(model);
            entity.IsUnlimited = model.IsUnLimited;
            return entity;
        }

        public static ListColumnViewModel ToViewModel(ListColumn entity)
        {
            var model = (ListColumnViewModel)new ListColumnViewModel().InjectFrom(entity);
            // OldFieldName carries the name as stored, alongside FieldName, which an edit may
            // change.
            model.OldFieldName = entity.FieldName;
            model.IsUnLimited = entity.IsUnlimited;
            model.ColumnDataType = ClrType(entity.Type);
            return model;
        }

        // As DataSourceManager.GetDataTypes pairs the codes with CLR types.
        private static Type ClrType(int type)
        {
            // Every code not listed, such as 1, 17, 19 or 26, maps to string.
            switch (type)
            {
                case 9:
                case 22:
                case 23:
                    return typeof(DateTime);
                case 21:
                    return typeof(int);
                case 25:
                    return typeof(bool);
                default:
                    return typeof(string);
            }
        }
    }
}
