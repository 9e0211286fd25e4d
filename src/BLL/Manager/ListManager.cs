/*
 * Manages metadata-driven lists and their items. Each list is a row in the list metadata with its
 * own SQL table and a matching "History" table. An item is a Content row plus one History row per
 * site language, and each saved state of the item is a bundle of such rows sharing a BundleGuid.
 * Insert, update, delete-language and reject never edit an old bundle. They first copy the newest
 * (or a recorded) bundle under a fresh guid, point the content's workflow task at it, and then
 * change only that copy. Approval moves the task through the list's workflow steps. At the last
 * step it either copies the task's bundle into the live table or removes the item's live rows, and
 * then clears the content's TaskId. Grid reads rebuild the newest bundle per ContentId with nested
 * MAX(Id) subqueries, joining related lists for display titles.
 */
using MCMS.Common.Models.ViewModels;
using System.Collections.Generic;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using MCMS.Common.Models.DbModels;
using Omu.ValueInjecter;
using MCMS.Common.Extension;
using MCMS.BOL;
using MCMS.Common.Exceptions;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Result;
using ExpressionEvaluator;
using System.Transactions;
using MCMS.Common.Runtime;
using MCMS.Common.Runtime.EventChange;

namespace BLL
{
    /// <summary>
    /// A stateless static facade: every method opens its own BSO or MCMSContext and disposes it
    /// before returning. The only process-wide state is the shared Random used for uniqueness
    /// suffixes. Methods that run raw SQL open the context's connection themselves and close it in
    /// a finally block or at the end of the method.
    /// </summary>
    public class ListManager
    {
        /// <summary>
        /// Shared across requests, so RandomString locks on it; System.Random instances are not
        /// safe for concurrent use.
        /// </summary>
        private static readonly Random Random = new Random();
        // Dosya sütunlarına yüklenen dosyalar web'e açık klasöre yazılır; sunucuda çalıştırılan türler yüklenmez.
        private static readonly string[] ServerScriptExtensions = { ".asp", ".aspx", ".asa", ".asax", ".ascx", ".ashx", ".asmx", ".axd", ".cer", ".config", ".cshtml", ".master", ".shtml", ".svc", ".vbhtml" };

        #region ListManager
        /// <summary>
        /// Both filters are optional prefix matches: a null or empty argument disables that
        /// condition. Both sides are lower-cased, so tableName "pro" matches a TableName of
        /// "Products".
        /// </summary>
        public static List<ListViewModel> GetListByFilter(string tableName, string listName)
        {
            using (var bso = new ListBSO())
            {
                return bso.GetList(x => (string.IsNullOrEmpty(tableName) || x.TableName.ToLower().StartsWith(tableName.ToLower())) && (string.IsNullOrEmpty(listName) || x.Title.ToLower().StartsWith(listName.ToLower()))).Select(x => new ListViewModel().InjectFrom(x)).Cast<ListViewModel>().ToList();
            }
        }

        /// <summary>
        /// Despite the parameter name, the value is compared with TableName, not Title, and the
        /// match is exact. Unlike GetListById, this returns null when nothing matches, and callers
        /// such as AddAndApproveListItem and InsertList rely on that null.
        /// </summary>
        public static ListViewModel GetListByListName(string listName)
        {
            using (var bso = new ListBSO())
            {
                // If several lists share a TableName, only the first one the BSO returns is used.
                var list = bso.GetList(x => x.TableName == listName).FirstOrDefault();
                var listViewModel = new ListViewModel();


                if (list == null)
                    return null;

                listViewModel.InjectFrom(list);

                return listViewModel;
            }
        }

        /// <summary>
        /// List Ekranı için . ListPermission tablosunda rol bilgisi eklenmemiş olanlar editör yetkisi olmadığı için listelenmiyor.
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static MCMS.Common.Extension.PagedList<ListViewModel> GetPagedListByFilter(string tableName, string listName, int pageIndex, int pageSize,Guid userId)
        {
            // Returns lists the user may see: a list is kept only when at least one ListPermission
            // row for one of the user's roles grants read, change or delete. Lists with no
            // permission row for those roles are left out entirely. Prefix matching here uses
            // StartsWith without lower-casing, unlike GetListByFilter.
            using (var bso = new ListBSO())
            using (var listPermissionBso = new ListPermissionBSO())
            using (var userRoleBso = new UserRoleBSO())
            {
                List<MList> list = bso.GetList(x => (string.IsNullOrEmpty(tableName) || x.TableName.StartsWith(tableName)) && (string.IsNullOrEmpty(listName) || x.Title.StartsWith(listName)), a=>a.Id).ToList();
                
              // Role ids of the user; an empty result means no permission can match and the page
              // comes back empty.
              var userRoles= userRoleBso.GetByUserId(userId).Select(z=>z.RoleId).ToList();
              // Loads every permission row and keeps those whose RoleId is one of the user's
              // roles; the join runs in memory over the full permission set.
              var listPermissions = listPermissionBso.GetAll().Join(userRoles, p => p.RoleId, role => role, (p, role) => p).ToList();


              // A list appears once per matching permission, so a user with two roles that both
              // grant access to list 5 yields the same MList instance twice. Distinct collapses
              // these because they are the same object.
              var result = list.Join(listPermissions, f => f.Id, li => li.ListId,
                  (f, li) => new {f, li}).Where(c => c.li.AllowChange || c.li.AllowDelete || c.li.AllowRead).Select(c=>c.f).Distinct().ToList();
                // Paging is applied in memory after all filtering, so pageIndex and pageSize count
                // only lists the user can access.
                return result.ToPagedList( pageIndex, pageSize).ToModel<MList, ListViewModel>();
            }
        }

        /// <summary>
        /// Never returns null: an unknown id gives a new, empty ListViewModel with default Id and
        /// null TableName. Code that builds SQL from TableName afterwards then gets an empty table
        /// name.
        /// </summary>
        public static ListViewModel GetListById(int listId)
        {
            using (var bso = new ListBSO())
            {
                var contentList = bso.Find(q => q.Id == listId);
                var list = new ListViewModel();

                if (contentList != null)
                {
                    list.InjectFrom(contentList);
                }

                return list;
            }
        }

        public static List<ListViewModel> GetAllList()
        {
            using (var bso = new ListBSO())
            {
                // Unfiltered: every list row is loaded and mapped.
                return bso.GetList(q => true).ToModel<MList, ListViewModel>();
            }
        }

        /// <summary>
        /// Creates the physical table, the list row, the fixed set of system columns and the
        /// relations to the SiteLanguage and User lists in a single TransactionScope. Any exception
        /// skips scope.Complete, so the scope rolls back whatever enlisted. The exception is then
        /// rethrown as McmsException carrying only the text from FullExceptionMessage.
        /// </summary>
        public static ListViewModel InsertList(ListViewModel contentListInfo)
        {
            try
            {
                // Declared outside the scope so the final GetListById can run after the
                // transaction has been committed and disposed.
                int listId = 0;
                using (TransactionScope scope = new TransactionScope())
                {
                    #region CreateTable
                    using (var bso = new ListBSO())
                    {
                        // The table is created from TableName and Type before the metadata row
                        // exists; the column rows below describe that table's fields.
                        bso.CreateNewTable(contentListInfo.TableName, contentListInfo.Type);

                        var list = new MList();
                        list.Title = contentListInfo.Title;
                        list.Type = contentListInfo.Type;
                        list.TableName = contentListInfo.TableName;
                        list.IsVersionning = contentListInfo.IsVersionning;
                        list.IsSystem = contentListInfo.IsSystem;
                        list.IsReadOnly = contentListInfo.IsReadOnly;
                        list.SortOrder = contentListInfo.SortOrder;
                        list.IsDisabled = contentListInfo.IsDisabled;
                        list.IsActive = contentListInfo.IsActive;
                        list.CreatedBy = contentListInfo.CreatedBy;
                        list.CreateDate = contentListInfo.CreateDate;
                        // On creation the updater fields copy the creator fields, so a new list
                        // starts with identical created and updated stamps.
                        list.UpdatedBy = contentListInfo.CreatedBy;
                        list.UpdateDate = contentListInfo.CreateDate;

                        bso.Insert(list);

                        // Relies on Insert filling list.Id; every column and relation below is
                        // keyed to this id.
                        listId = list.Id;
                        #endregion

                        #region Create List Columns


                        // Each column carries RowState NewTable, which updateListColumns receives
                        // as the state of every row in this batch.
                        var listColumns = new List<ListColumnViewModel>();
                        // Captured once so every system column gets the same create and update
                        // timestamp.
                        DateTime now = DateTime.Now;

                        // The Id column uses type 21, which ProcessFilters filters by exact
                        // equality instead of LIKE. InsertListItem never writes it because the
                        // database generates it.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "Id",
                            Title = "Id",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = false,
                            SortOrder = 1,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 21
                        });
                        // Hidden ContentId column that ties every History and live row to its
                        // Content row. TakeVersionCopy and PublishListItem copy it like any other
                        // metadata column.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "ContentId",
                            Title = "ContentId",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = true,
                            SortOrder = 2,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 1
                        });
                        // SiteLanguageId shares SortOrder 2 with ContentId and is excluded from
                        // grid and filters. Further down it is looked up by FieldName to create
                        // the relation to the SiteLanguage list.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "SiteLanguageId",
                            Title = "Dil",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = true,
                            SortOrder = 2,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 1,
                            IsFilter=false,
                            IsGrid=false
                        });
                        // Required multi-language Title. The required check in InsertListItem only
                        // fires for columns without DefaultInsertValue, so this column's
                        // "DateTime.Now()" default lets an empty Title through and fills it with
                        // the evaluated expression.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "Title",
                            Title = "Başlık",
                            IsMultiLanguage=true,
                            IsSystem = false,
                            IsReadOnly = false,
                            IsAutoGenerated = false,
                            IsHidden = false,
                            SortOrder = 3,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 1,
                            MaxLength=256,
                            DefaultInsertValue= "DateTime.Now()",
                            DefaultUpdateValue = "DateTime.Now()",
                            IsGrid=true,
                            IsFilter=true,
                            IsRequired=true

                        });
                        // The Slug default reads the posted Title through
                        // ContentHelper.GetCurrentColumn and passes it to
                        // ConvertHelper.ConvertToFriendlyUrl. InsertListItem writes each evaluated
                        // default back into values, so a defaulted Title is visible here only if
                        // Title is handled first in the column loop.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "Slug",
                            Title = "Sistemdeki Adı",
                            IsMultiLanguage=true,
                            IsSystem = false,
                            IsReadOnly = false,
                            IsAutoGenerated = true,
                            IsHidden=true,
                            SortOrder = 4,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 1,
                            MaxLength=256,
                            DefaultInsertValue= "ConvertHelper.ConvertToFriendlyUrl(ContentHelper.GetCurrentColumn('Title'))",
                            DefaultUpdateValue = "ConvertHelper.ConvertToFriendlyUrl(ContentHelper.GetCurrentColumn('Title'))",
                            IsRequired=false


                        });
                        // Only an insert default is set. On update the column is not posted, so it
                        // is left out of the SET list and keeps the value copied from the previous
                        // bundle.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "CreatedBy",
                            Title = "Ekleyen",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = false,
                            SortOrder = 13,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 1,
                            DefaultInsertValue= "User.Id",
                            

                        });
                        // Type 22 is parsed as DateTime on insert and update and formatted with
                        // date and time in range filters.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "CreateDate",
                            Title = "Eklenme",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = false,
                            SortOrder = 14,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 22,
                            DefaultInsertValue="DateTime.Now()"




                        });
                        // UpdatedBy has both insert and update defaults, so every save records the
                        // current user through the User helper unless a value is posted.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "UpdatedBy",
                            Title = "Güncelleyen",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = false,
                            SortOrder = 15,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 1,
                            IsGrid=true,
                            DefaultInsertValue= "User.Id",
                            DefaultUpdateValue = "User.Id",
                            IsFilter=true
                        });
                        // Gets "DateTime.Now()" on insert and on every update, just as UpdatedBy
                        // gets the current user.
                        listColumns.Add(new ListColumnViewModel
                        {
                            RowState = ColumnState.NewTable.ToString(),
                            ListId = listId,
                            IsUnLimited = false,
                            FieldName = "UpdateDate",
                            Title = "Güncellenme",
                            IsSystem = true,
                            IsReadOnly = true,
                            IsAutoGenerated = false,
                            IsHidden = false,
                            SortOrder = 16,
                            CreatedBy = contentListInfo.CreatedBy,
                            CreateDate = now,
                            UpdatedBy = contentListInfo.UpdatedBy,
                            UpdateDate = now,
                            DecimalDigitCount = 0,
                            Type = 22,
                            IsGrid=true,
                            DefaultInsertValue= "DateTime.Now()",
                            DefaultUpdateValue = "DateTime.Now()",
                            IsFilter=true
                        });

                        // Lists of type 3 get an extra multi-language Value column with SortOrder
                        // 5.
                        if (contentListInfo.Type == 3) // Lookup
                        {
                            listColumns.Add(new ListColumnViewModel
                            {
                                RowState = ColumnState.NewTable.ToString(),
                                ListId = listId,
                                IsUnLimited = false,
                                FieldName = "Value",
                                Title = "Value",
                                IsMultiLanguage=true,
                                IsSystem = false,
                                IsReadOnly = false,
                                IsAutoGenerated = true,
                                IsHidden = false,
                                SortOrder = 5,
                                CreatedBy = contentListInfo.CreatedBy,
                                CreateDate = now,
                                UpdatedBy = contentListInfo.CreatedBy,
                                UpdateDate = now,
                                DecimalDigitCount = 0,
                                Type = 1,
                                IsRequired=false


                            });
                        }
                        

                        using (var listColumnBso = new ListColumnBSO())
                        {
                            // Persists the whole batch in one call; column ids are generated here
                            // and read back below.
                            listColumnBso.updateListColumns(listColumns);
                        }
                        #endregion

                        #region Create List Relations
                        // Reloaded from the database because the view models above have no ids
                        // yet. The relation rows need the generated ListColumn ids.
                        var listColumnsList = GetListColumnsByListId(listId);
                        // One view model is reused for all three relation inserts, with ListId,
                        // ListColumnId and RelatedListId set again before each call.
                        var listRelation = new ListRelationViewModel { ListId = listId };

                        // First throws if the column is missing. The column was created a few
                        // lines above, so this only fails if updateListColumns did not save it.
                        listRelation.ListColumnId = listColumnsList.First(l => l.FieldName == "SiteLanguageId").Id;
                        // GetListByListName returns null when no list has TableName
                        // "SiteLanguage". Reading .Id then throws, which rolls the whole creation
                        // back. The same applies to "User" below.
                        listRelation.RelatedListId = GetListByListName("SiteLanguage").Id;
                        InsertListRelation(listRelation);

                        listRelation.ListId = listId;
                        listRelation.ListColumnId = listColumnsList.First(l => l.FieldName == "CreatedBy").Id;
                        listRelation.RelatedListId = GetListByListName("User").Id;
                        InsertListRelation(listRelation);

                        listRelation.ListId = listId;
                        listRelation.ListColumnId = listColumnsList.First(l => l.FieldName == "UpdatedBy").Id;
                        listRelation.RelatedListId = GetListByListName("User").Id;
                        InsertListRelation(listRelation);

                        #endregion
                     

                        // Marks the scope for commit; the commit happens when the using block
                        // disposes the scope.
                        scope.Complete();
                    }
                }

                // Read back after the commit so the caller gets the stored row.
                return GetListById(listId);

            }
            catch (Exception e)
            {
                // Only the message text is passed on; the original exception is not attached as an
                // inner exception.
                throw new McmsException(e.FullExceptionMessage());
            }

        }

        /// <summary>
        /// Copies every matching property of the view model onto a new MList and updates it by id.
        /// A null argument returns an empty view model without touching the database.
        /// </summary>
        public static ListViewModel UpdateList(ListViewModel contentListInfo)
        {
            using (var bso = new ListBSO())
            {
                if (contentListInfo != null)
                {
                    var list = new MList();
                    
                    list.InjectFrom(contentListInfo);
                    bso.Update(list);

                    return GetListById(contentListInfo.Id);
                }

                return new ListViewModel();
            }
        }

        #endregion

        #region ListColumnBSO
        /// <summary>
        /// Joins the list's ListColumns rows with the data types from DataSourceManager on Type =
        /// DataType. A column whose Type has no matching data-type entry is dropped from the
        /// result. OldFieldName starts equal to FieldName, and ColumnDataType comes from the
        /// data-type entry, not from the column row.
        /// </summary>
        public static List<ListColumnViewModel> GetListColumnsByListId(int listId)
        {
            using (var context = new MCMSContext())
            {
                return (from t in DataSourceManager.DataSourceManager.GetDataTypes()
                        join q in context.ListColumns
                            on t.DataType equals q.Type
                        select new {t, q})
                    .Where(c => c.q.ListId == listId).Select(c =>
                        new ListColumnViewModel
                        {

                            Id = c.q.Id,
                            Title = c.q.Title,
                            FieldName = c.q.FieldName,
                            OldFieldName = c.q.FieldName,
                            ListId = c.q.ListId,
                            Type = c.q.Type,
                            ColumnDataType = c.t.Type,
                            DecimalDigitCount = c.q.DecimalDigitCount,
                            IsMultiLanguage = c.q.IsMultiLanguage,
                            IsUnique = c.q.IsUnique,
                            IsUniquification = c.q.IsUniquification,
                            IsUnLimited = c.q.IsUnlimited,
                            MinLength = c.q.MinLength,
                            MaxLength = c.q.MaxLength,
                            IsReadOnly = c.q.IsReadOnly,
                            IsHidden = c.q.IsHidden,
                            IsSystem = c.q.IsSystem,
                            IsFilter = c.q.IsFilter,
                            IsRequired = c.q.IsRequired,
                            IsGrid = c.q.IsGrid,
                            IsAutoGenerated = c.q.IsAutoGenerated,
                            AutoGenerateColumnName = c.q.AutoGenerateColumnName,
                            AutoGenerateRegEx = c.q.AutoGenerateRegEx,
                            DefaultValue = c.q.DefaultValue,
                            SortOrder = c.q.SortOrder,
                            CreatedBy = c.q.CreatedBy,
                            CreateDate = c.q.CreateDate,
                            UpdatedBy = c.q.UpdatedBy,
                            UpdateDate = c.q.UpdateDate,
                            DefaultInsertValue = c.q.DefaultInsertValue,
                            DefaultUpdateValue = c.q.DefaultUpdateValue,
                            IsStoredInDb = c.q.IsStoredInDb,
                        }).ToList();
            }
        }

        /// <summary>
        /// Thin delegation to ListBSO for columns of one list with a given type id.
        /// </summary>
        public static List<ListColumnViewModel> GetListColumnByListIdByTypeId(int listId, int typeId)
        {
            using (var bso = new ListBSO())
            {
                return bso.GetListColumnByListIdByTypeId(listId, typeId);
            }
        }

        /// <summary>
        /// listName is compared with the parent list's TableName. The first match is copied into a
        /// new view model and returned.
        /// </summary>
        public static ListColumnViewModel GetListColumnByListNameFieldName(string listName, string fieldName)
        {
            using (var context = new MCMSContext())
            {
                var listColumn = context.ListColumns.Where(q => q.List.TableName == listName && q.FieldName == fieldName).FirstOrDefault();
                
                var listColumnViewModel = new ListColumnViewModel();

                listColumnViewModel.InjectFrom(listColumn);

                return listColumnViewModel;
            }
        }

        /// <summary>
        /// Returns the entity, not a view model; GetListRelationByListId uses it only to read
        /// FieldName.
        /// </summary>
        public static ListColumn GetListColumnById(int listColumnId)
        {
            using (var bso = new ListColumnBSO())
            {
                return bso.Find(i => i.Id == listColumnId);
            }
        }
        
        /// <summary>
        /// Saves a batch of columns; what happens to each row is decided by the BSO from each view
        /// model's state.
        /// </summary>
        public static bool UpdateListColumns(List<ListColumnViewModel> listColumns)
        {
            using (var bso = new ListColumnBSO())
            {
                return bso.updateListColumns(listColumns);
            }
        }

        #endregion

        #region ListItemBSO

        #region GridView

        /// <summary>
        /// Counts rows for the grid pager with the same newest-bundle logic, relation joins and
        /// filters as GetListItemsByListIdFieldNames. isLive -1 applies no live condition, 1 keeps
        /// only live content, and any other value keeps only non-live content. Rows are counted per
        /// History row, so an item saved in two languages counts twice.
        /// </summary>
        public static int? GetListItemCountByListId(int listId,Dictionary<string, object> filters, int isLive,string defaultLanguage)
        {
            var currentList = GetListById(listId);
            var listColumns = GetListColumnsByListId(listId);

            var listRelations = GetListRelationByListId(listId);

            var parameters = new List<SqlParameter>();
            // Fills parameters with @filter0, @filter1, ... in order and returns a WHERE fragment
            // without a leading AND, or an empty string.
            string whereBuilder = ProcessFilters(currentList, listColumns, filters, parameters);
            StringBuilder joinBuilder = new StringBuilder();

            // Only grid columns that have a ListRelation add a join. Joining relations here as in
            // the item query keeps both queries on the same rows.
            foreach (var listColumn in listColumns.Where(lc => lc.IsGrid).ToList().OrderBy(d=>d.SortOrder))
            {
                ListRelationViewModel relation = listRelations.FirstOrDefault(f => f.ListColumnId == listColumn.Id);
                if (relation != null)
                {
                    // For the related list, MaxMaster takes the highest History Id per ContentId,
                    // and MaxBundle takes that row's BundleGuid. Joining back then returns every
                    // language row of the newest bundle. For example, rows 10 and 11 in bundle A
                    // and 15 in bundle B for one content give bundle B. The inner join keeps only
                    // related rows whose SiteLanguageId points at the newest SiteLanguage row
                    // whose Slug equals @defaultLanguage. LEFT JOIN keeps items that have no
                    // related row.
                    joinBuilder.Append($@"
                        LEFT JOIN 
			            (
				            SELECT [{relation.RelatedListTableName}History].* FROM [{relation.RelatedListTableName}History]
				            INNER JOIN
				            (
					            SELECT BundleGuid FROM [{relation.RelatedListTableName}History]
					            INNER JOIN
					            (
						            SELECT Max(Id) As Id,ContentId
						            FROM [{relation.RelatedListTableName}History]
						            GROUP BY ContentId
					            ) as MaxMaster ON MaxMaster.Id=[{relation.RelatedListTableName}History].Id 
				            ) as MaxBundle ON MaxBundle.BundleGuid=[{relation.RelatedListTableName}History].BundleGuid
                            INNER JOIN 
                            (
								SELECT [SiteLanguageHistory].* FROM [SiteLanguageHistory]
								INNER JOIN
								(
									SELECT BundleGuid FROM [SiteLanguageHistory]
									INNER JOIN
									(
										SELECT Max(Id) As Id,ContentId
										FROM [SiteLanguageHistory]
										GROUP BY ContentId
									) as MaxMaster ON MaxMaster.Id=[SiteLanguageHistory].Id 
								) as MaxBundle ON MaxBundle.BundleGuid=[SiteLanguageHistory].BundleGuid
							) as LastSiteLanguageHistory  ON   [{relation.RelatedListTableName}History].SiteLanguageId=LastSiteLanguageHistory.ContentId and  LastSiteLanguageHistory.Slug=@defaultLanguage  
			            ) as t{relation.Id} ON t{relation.Id}.[ContentId]=[{currentList.TableName}History].[{relation.ListColumnName}] /*AND t{relation.Id}.SiteLanguageId=14*/
                    ");
                }
            }


            using (var context = new MCMSContext())
            {
                // Applies the same newest-bundle subquery to this list's History table and
                // inner-joins Content, which drops rows whose Content was deleted (IsDeleted=1).
                // The optional live condition and the filter fragment follow.
                var query =
                    $@"
                SELECT Count(*) FROM
	                (
		                    SELECT [{currentList.TableName}History].* FROM [{currentList.TableName}History]
			                INNER JOIN
			                (
				                SELECT BundleGuid FROM [{currentList.TableName}History]
				                INNER JOIN
				                (
					                SELECT Max(Id) As Id,ContentId
					                FROM [{currentList.TableName}History]
					                GROUP BY ContentId
				                ) as MaxMaster ON MaxMaster.Id=[{currentList.TableName}History].Id 
			                ) as MaxBundle ON MaxBundle.BundleGuid=[{currentList.TableName}History].BundleGuid
                            INNER JOIN [Content] On [Content].Id=[{currentList.TableName}History].ContentId
                            {joinBuilder}
                            Where  [Content].IsDeleted=0 {(isLive == -1 ? "" : isLive == 1 ? " AND [Content].IsLive=1" : " AND [Content].IsLive=0")}
                            {(string.IsNullOrEmpty(whereBuilder) ? "" : (" AND " + whereBuilder))}
	                ) t1";

                // Added even when no relation join references it; a null language is sent as an
                // empty string.
                parameters.Add(new SqlParameter("defaultLanguage", defaultLanguage ?? ""));

                // COUNT(*) returns exactly one row, so First reads the single value.
                return context.Database.SqlQuery<int?>(query, parameters.ToArray()).First();
            }

        }

        private static string AddFilterParameter(List<SqlParameter> parameters, object value)
        {
            var parameterName = "filter" + parameters.Count;
            parameters.Add(new SqlParameter(parameterName, value));
            return "@" + parameterName;
        }

        private static string ProcessFilters(ListViewModel list, List<ListColumnViewModel> listColumns, Dictionary<string, object> filters, List<SqlParameter> parameters)
        {
            StringBuilder where = new StringBuilder();
            // Selects every key containing "Min" anywhere. After "FilterMin" is removed the rest
            // must be an integer, otherwise int.Parse throws FormatException.
            foreach (var filter in filters.Where(f=>f.Key.Contains("Min")))
            {
                // Convert.ToString turns null into "", so both null and empty Min values are
                // skipped.
                if (Convert.ToString(filter.Value) != "")
                {
                    var columnId = int.Parse(filter.Key.Replace("FilterMin", ""));
                    // Keys for column ids that are not in this list are ignored.
                    var listColumn = listColumns.FirstOrDefault(c => c.Id == columnId);
                    if (listColumn != null)
                    {
                        
                        // The value's runtime type must match the cast. Type 9 casts to DateTime
                        // and sends "yyyyMMdd". Type 19 casts to double and formats with
                        // DecimalDigitCount fixed digits in invariant culture, so 3.14159 with 2
                        // digits is sent as "3.14". Type 22 sends "yyyyMMdd HH:mm:ss", type 23
                        // sends hours and minutes "HH:mm", and every other type passes the value
                        // through unchanged.
                        if (listColumn.Type == 9)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ")+
                                $"{list.TableName}History.{listColumn.FieldName}>={AddFilterParameter(parameters, ((DateTime)filter.Value).ToString("yyyyMMdd"))}");
                        }
                        else if(listColumn.Type==19)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}>={AddFilterParameter(parameters, ((double)filter.Value).ToString("F" + listColumn.DecimalDigitCount, CultureInfo.InvariantCulture))}");

                        }
                        else if(listColumn.Type==22)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}>={AddFilterParameter(parameters, ((DateTime)filter.Value).ToString("yyyyMMdd HH:mm:ss"))}");

                        }
                        else if(listColumn.Type==23)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}>={AddFilterParameter(parameters, ((DateTime)filter.Value).ToString("HH:mm"))}");

                        }
                        else
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}>={AddFilterParameter(parameters, filter.Value)}");
                        }


                    }
                }


            }
            // Same parsing as the Min pass with the "FilterMax" prefix, producing <= conditions.
            foreach (var filter in filters.Where(f => f.Key.Contains("Max")))
            {
                if (filter.Value.ToString() != "")
                {
                    var columnId = int.Parse(filter.Key.Replace("FilterMax", ""));
                    var listColumn = listColumns.FirstOrDefault(c => c.Id == columnId);
                    if (listColumn != null)
                    {
                        // The branches mirror the Min pass. For type 9 the value is first moved to
                        // the last millisecond of its day, then formatted as "yyyyMMdd".
                        if (listColumn.Type == 9)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}<={AddFilterParameter(parameters, ((DateTime)filter.Value).Date.AddDays(1).AddMilliseconds(-1).ToString("yyyyMMdd"))}");
                        }
                        else if (listColumn.Type == 19)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}<={AddFilterParameter(parameters, ((double)filter.Value).ToString("F" + listColumn.DecimalDigitCount, CultureInfo.InvariantCulture))}");

                        }
                        else if (listColumn.Type == 22)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}<={AddFilterParameter(parameters, ((DateTime)filter.Value).ToString("yyyyMMdd HH:mm:ss"))}");

                        }
                        else if (listColumn.Type == 23)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}<={AddFilterParameter(parameters, ((DateTime)filter.Value).ToString("HH:mm"))}");

                        }
                        else
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                         $"{list.TableName}History.{listColumn.FieldName}<={AddFilterParameter(parameters, filter.Value)}");
                        }


                    }
                }
            }

            // The remaining keys; only those that also contain "Filter" are used, so other posted
            // keys with a non-empty value are ignored.
            foreach (var filter in filters.Where(f => !f.Key.Contains("Min") && !f.Key.Contains("Max")))
            {
                if (filter.Value.ToString() != "" && filter.Key.Contains("Filter"))
                {
                    // "Filter7" becomes column id 7. Keys such as "Filter" followed by non-digits
                    // throw FormatException.
                    var columnId = int.Parse(filter.Key.Replace("Filter", ""));
                    var listColumn = listColumns.FirstOrDefault(c => c.Id == columnId);
                    if (listColumn != null)
                    {
                        // Type 21 (the Id column created by InsertList) matches exactly. Every
                        // other type becomes a substring match, so "ab" also finds "cab". Any % or
                        // _ inside the value acts as a LIKE wildcard.
                        if (listColumn.Type == 21)
                        {
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName}={AddFilterParameter(parameters, filter.Value)}");
                        }
                        else
                        {
                            
                            where.Append(
                                (where.Length == 0 ? "" : " AND ") +
                                $"{list.TableName}History.{listColumn.FieldName} LIKE '%' + {AddFilterParameter(parameters, filter.Value)} + '%'");
                        } 

                    }
                }
            }

            // Empty when no filter produced a condition; both callers check for this before adding
            // " AND ".
            return where.ToString();
        }

        /// <summary>
        /// Returns one page of grid rows as a DataTable with ContentId, Id, IsLive and
        /// SiteLanguageId, followed by one Field_{columnId} column per grid column in SortOrder. A
        /// related column shows the Title of the related item in the language whose SiteLanguage
        /// ContentId equals defaultLanguage. first is exclusive and last inclusive: first 20 and
        /// last 40 return row numbers 21 to 40.
        /// </summary>
        public static DataTable GetListItemsByListIdFieldNames(int listId, Dictionary<string, object> filters, string sortBuilder, int first, int last, int isLive, Guid defaultLanguage)
        {
            var currentList = GetListById(listId);
            var listColumns = GetListColumnsByListId(listId);

            var listRelations = GetListRelationByListId(listId);
            // selectBuilder adds related titles in the innermost query. outerBuilder projects
            // columns in the middle query, which also numbers rows. fieldBuilder lists the final
            // output names.
            StringBuilder selectBuilder = new StringBuilder();
            StringBuilder fieldBuilder = new StringBuilder();
            StringBuilder outerBuilder = new StringBuilder();
            StringBuilder joinBuilder = new StringBuilder();

            var parameters = new List<SqlParameter>();
            string whereBuilder = ProcessFilters(currentList, listColumns, filters, parameters);

            // All three builders are appended in this single SortOrder loop, so the Field_ columns
            // appear in the same order at every level.
            foreach (var listColumn in listColumns.Where(lc => lc.IsGrid).ToList().OrderBy(d => d.SortOrder))
            {
                ListRelationViewModel relation = listRelations.FirstOrDefault(f => f.ListColumnId == listColumn.Id);
                if (relation != null)
                {
                    // The related title is selected innermost under its final name and passed up
                    // unchanged through the middle and outer levels.
                    selectBuilder.Append($",[t{relation.Id}].[Title] as Field_{listColumn.Id}");
                    outerBuilder.Append($",Field_{listColumn.Id}");
                    fieldBuilder.Append($",Field_{listColumn.Id}");

                    // Same newest-bundle join as the count query, except that the language is
                    // chosen by matching the SiteLanguage row's ContentId to the defaultLanguage
                    // Guid written into the SQL text.
                    joinBuilder.Append($@"
                        LEFT JOIN 
			            (
				            SELECT [{relation.RelatedListTableName}History].* FROM [{relation.RelatedListTableName}History]
				            INNER JOIN
				            (
					            SELECT BundleGuid FROM [{relation.RelatedListTableName}History]
					            INNER JOIN
					            (
						            SELECT Max(Id) As Id,ContentId
						            FROM [{relation.RelatedListTableName}History]
						            GROUP BY ContentId
					            ) as MaxMaster ON MaxMaster.Id=[{relation.RelatedListTableName}History].Id 
				            ) as MaxBundle ON MaxBundle.BundleGuid=[{relation.RelatedListTableName}History].BundleGuid
                            INNER JOIN 
                            (
								SELECT [SiteLanguageHistory].* FROM [SiteLanguageHistory]
								INNER JOIN
								(
									SELECT BundleGuid FROM [SiteLanguageHistory]
									INNER JOIN
									(
										SELECT Max(Id) As Id,ContentId
										FROM [SiteLanguageHistory]
										GROUP BY ContentId
									) as MaxMaster ON MaxMaster.Id=[SiteLanguageHistory].Id 
								) as MaxBundle ON MaxBundle.BundleGuid=[SiteLanguageHistory].BundleGuid
							) as LastSiteLanguageHistory  ON   [{relation.RelatedListTableName}History].SiteLanguageId=LastSiteLanguageHistory.ContentId and  LastSiteLanguageHistory.ContentId='{defaultLanguage}'  
			            ) as t{relation.Id} ON t{relation.Id}.[ContentId]=[{currentList.TableName}History].[{relation.ListColumnName}] /*AND t{relation.Id}.SiteLanguageId=14*/
                    ");
                }
                else
                {
                    // Plain columns are renamed in the middle level from the innermost result t1,
                    // e.g. t1.[Title] as Field_5.
                    outerBuilder.Append($",t1.[{listColumn.FieldName}] as  Field_{listColumn.Id}");
                    fieldBuilder.Append($",Field_{listColumn.Id}");
                }
            }

            // sortBuilder is placed directly into ORDER BY. It is kept only if it consists of word
            // characters, whitespace, commas, dots and square brackets, so "t1.Title desc, t1.Id"
            // passes while "Id;x" is dropped. A dropped or empty sort falls back to t1.Id.
            if (!string.IsNullOrEmpty(sortBuilder) && !Regex.IsMatch(sortBuilder, @"^[\w\s,\.\[\]]+$"))
            {
                sortBuilder = null;
            }

            using (var context = new MCMSContext())
            {
                // The EF connection is used with plain ADO.NET commands and opened and closed
                // manually below.
                var connection = ((SqlConnection)context.Database.Connection);
                var command = new SqlCommand("", connection);
                // The innermost query gets the newest bundle per ContentId, joins Content,
                // relations and filters. The middle query picks columns and numbers rows by the
                // sort. The outer query keeps the row-number window.
                var query = $@"
                SELECT ContentId,Id,IsLive,SiteLanguageId {fieldBuilder}
                FROM 
                (
                  SELECT ContentId,Id,IsLive,SiteLanguageId {outerBuilder},row_number() over (order by {(string.IsNullOrEmpty(sortBuilder) ? "t1.Id" : sortBuilder)}) as r
                  FROM
                  (
                        SELECT [{currentList.TableName}History].*, [Content].IsLive {selectBuilder}
			            FROM [{currentList.TableName}History]
			            INNER JOIN
			            (
				            SELECT BundleGuid FROM [{currentList.TableName}History]
				            INNER JOIN
				            (
					            SELECT Max(Id) As Id,ContentId
					            FROM [{currentList.TableName}History]
					            GROUP BY ContentId
				            ) as MaxMaster ON MaxMaster.Id=[{currentList.TableName}History].Id 
			            ) as MaxBundle ON MaxBundle.BundleGuid=[{currentList.TableName}History].BundleGuid
                        INNER JOIN [Content] On [Content].Id=[{currentList.TableName}History].ContentId
                        {joinBuilder}
                        Where  [Content].IsDeleted=0 {(isLive == -1 ? "" : isLive == 1 ? " AND [Content].IsLive=1" : " AND [Content].IsLive=0")}{(string.IsNullOrEmpty(whereBuilder) ? "" : (" AND " + whereBuilder))}
                  ) t1     
                ) t
                where r >@first and r <= @last
                ";

                command.CommandText = query;

                // Page bounds are compared with the row_number value r; both are ints supplied by
                // the caller.
                command.Parameters.AddWithValue("first", first);
                command.Parameters.AddWithValue("last", last);
                // The filter SqlParameter objects were created fresh by ProcessFilters for this
                // call; a SqlParameter can belong to only one command's collection.
                command.Parameters.AddRange(parameters.ToArray());

                var sqlDA = new SqlDataAdapter(command);

                // Opened before Fill and closed afterwards on the success path.
                connection.Open();
                DataTable result = new DataTable();

                sqlDA.Fill(result);
                connection.Close();
                return result;
            }
        }

        #endregion

        #region Operations
        /// <summary>
        /// Finds the list by TableName, inserts the posted values for one language, then runs
        /// approval on the resulting content with no files. A failed approval sets the result to
        /// Fail but keeps the inserted History row; the approval alerts are added after the insert
        /// alerts.
        /// </summary>
        public static InsertResult AddAndApproveListItem(string listName, Guid? contentId, Guid siteLanguageId, NameValueCollection values, Guid userId, HttpFileCollectionBase files)
        {
            InsertResult result = new InsertResult
            {
                ResultType = ResultType.Fail
            };
            // A null here means no list has this TableName.
            var list = GetListByListName(listName);
            if (list == null)
            {
                result.Alerts.Add(new Alert("Liste Bulunamadı", NotificationType.Error));
                return result;
            }

            var user = UserManager.GetUserByUserId(userId);
            // Replaces the initial Fail result; from here on the insert decides success and
            // alerts.
            result = InsertListItem(list.Id, contentId, siteLanguageId, values, user, files);

            if (result.ResultType == ResultType.Success)
            {
                // Uses the ContentId returned by the insert, which is a newly created Content id
                // when contentId was null. Files are null, so the update inside approval does not
                // upload again.
                var approveResult = ApproveListItem(list, result.ContentId, siteLanguageId, values, user, null);
                if (approveResult.ResultType == ResultType.Success)
                {
                    result.Alerts.AddRange(approveResult.Alerts);
                    return result;
                }
                else
                {
                    result.ResultType = ResultType.Fail;
                    result.Alerts.AddRange(approveResult.Alerts);
                    return result;
                }
            }
            return result;
        }
        
        //true->bulunan kayıt false->bulunamadı
        private static bool CheckLiveForValue(int listId,Guid? contentId,Guid siteLanguageId,ListColumnViewModel listColumn,string fieldValue)
        {
            // Returns true when another row in the live table, not History, already holds
            // fieldValue in this column. With a contentId, this item's own rows are excluded: only
            // the same content and language for multi-language columns, every row of the content
            // otherwise. Without a contentId (a new item) every row counts.
            try
            {
                // Only TableName is needed from the list metadata here.
                var list = GetListById(listId);
                using (var context = new MCMSContext())
                {
                    var connection = ((SqlConnection)context.Database.Connection);



                    var command = new SqlCommand("", connection);
                    try
                    {
                        connection.Open();
                        // A null value is tested with IS NULL, so no @p1 parameter is needed for
                        // it.
                        if (fieldValue == null)
                            command.CommandText = "SELECT COUNT(*) FROM  [" + list.TableName + "] WHERE ["+listColumn.FieldName + "] IS NULL ";
                        else
                            command.CommandText = "SELECT COUNT(*) FROM  [" + list.TableName + "] WHERE [" + listColumn.FieldName + "]=@p1";


                        // Excludes the rows being saved, so re-saving an unchanged unique value
                        // does not clash with itself.
                        if (contentId.HasValue)
                        {


                            // For a multi-language column only the same content and language is
                            // excluded. Value "x" already stored for content C in language L1 then
                            // counts as taken when C saves "x" in L2. For a non-multi-language
                            // column all of C's rows are excluded, so it does not.
                            if (listColumn.IsMultiLanguage)
                            {
                                command.CommandText +=" AND Id Not IN  (SELECT Id FROM [" + list.TableName + "] WHERE  (contentId=@contentId AND siteLanguageId=@sitelanguageId) ) ";
                                command.Parameters.AddWithValue("contentId", contentId);
                                command.Parameters.AddWithValue("sitelanguageId", siteLanguageId);
                            }
                            else
                            {
                                command.CommandText += "  AND Id Not IN  (SELECT Id FROM [" + list.TableName + "] WHERE  (contentId=@contentId) )  ";
                                command.Parameters.AddWithValue("contentId", contentId);
                            }
                            
                        }

                        
                        // Types 9 and 22 are compared as DateTime. Text that does not parse is
                        // sent as NULL, and "= NULL" matches nothing under SQL Server's default
                        // ANSI_NULLS setting, so the count is 0.
                        if (listColumn.Type == 9 || listColumn.Type == 22) // DateTime
                        {
                            DateTime fieldValueDateTime;
                            if (DateTime.TryParse(fieldValue, out fieldValueDateTime))
                                command.Parameters.AddWithValue("p1", fieldValueDateTime);
                            else
                                command.Parameters.AddWithValue("p1", DBNull.Value);
                        }
                        else if (listColumn.Type == 19) // Decimal
                        {
                            // Parsed with the current culture; text that does not parse is sent as
                            // NULL, as for dates.
                            decimal decimalFieldValue;
                            if (decimal.TryParse(fieldValue, out decimalFieldValue))
                                command.Parameters.AddWithValue("p1", decimalFieldValue);
                            else
                                command.Parameters.AddWithValue("p1", DBNull.Value);
                        }
                        else
                        {
                            // Other types are compared as the raw string.
                            if (fieldValue != null)
                                command.Parameters.AddWithValue("p1", fieldValue);
                        }



                        // COUNT(*) comes back as an int; any non-zero count means the value is
                        // taken.
                        return (((int)command.ExecuteScalar()) != 0);
                    }
                    finally
                    {
                        connection.Close();
                    }
              
                }
            }
            finally
            {
               
                
            }
        }



        
        /// <summary>
        /// Returns the value to store and reports problems through alerts. An unused value is
        /// returned unchanged. A taken value is rewritten by GenerateUniqueValue only when the
        /// column allows uniquification and its type is 1, 3, 8, 17 or 24; otherwise an error alert
        /// is added and the original value returned. Callers return before running SQL when any
        /// alert exists.
        /// </summary>
        private static string CheckForUniqueness(int listId,Guid? contentId, Guid siteLanguageId,ListColumnViewModel listColumn, string fieldValue,List<Alert> alerts)
        {
            if (CheckLiveForValue(listId, contentId, siteLanguageId, listColumn, fieldValue))
            {
                if (listColumn.IsUniquification)
                {
                    if (listColumn.Type == 3 || listColumn.Type == 8 || listColumn.Type == 17 || listColumn.Type== 24 || listColumn.Type == 1)
                    {
                        // For example, "news" in a column with MaxLength 10 becomes "news-" plus 5
                        // digits, such as "news-30417".
                        fieldValue = GenerateUniqueValue(listId, contentId, siteLanguageId, listColumn, fieldValue);

                        // A second check catches a value that could not be extended because
                        // MaxLength left no room, in which case GenerateUniqueValue returns its
                        // input unchanged.
                        if (CheckLiveForValue(listId, contentId, siteLanguageId, listColumn, fieldValue))
                        {
                            alerts.Add(new Alert(listColumn.Title +" Unique değer üretilemedi",  NotificationType.Error));
                        }
                    }
                    else
                    {
                        alerts.Add(new Alert(listColumn.Title +" kolon tipi için Unique değer üretilemedi.", NotificationType.Error));

                    }
                    

                }
                else
                {
                    alerts.Add(new Alert(listColumn.Title + " Unique değer olmalı", NotificationType.Error));

                }

            }
            return fieldValue;
        }

        /// <summary>
        /// Builds a string of random digits, at most 5 long. Random.Next('0','9') excludes its
        /// upper bound, so each character is a digit from '0' through '8'.
        /// </summary>
        private static string RandomString(int length)
        {
            // The cap means the 32 used for columns without MaxLength also yields 5 digits.
            if (length > 5)
                length = 5; 
            lock (Random)
            {
                return new string(Enumerable.Range(0, length).Select(c => (char)Random.Next('0', '9')).ToArray());
            }
        }

        /// <summary>
        /// Appends "-" and up to 5 random digits, then retries while the live table still contains
        /// the value. Each retry recurses on the already-suffixed value, so a further suffix is
        /// appended. With MaxLength 12 and "news" (4 chars): room is 12-4-1=7, capped to 5, giving
        /// "news-01234". A clash gives room 12-10-1=1 and "news-01234-5", after which the recursive
        /// call has no room and returns its input unchanged.
        /// </summary>
        private static string GenerateUniqueValue(int listId,Guid? contentId, Guid siteLanguageId, ListColumnViewModel listColumn,string fieldValue)
        {
            // The room left after the hyphen. Without MaxLength it is 32, which RandomString caps
            // at 5.
            var missingLen = listColumn.MaxLength.HasValue ? listColumn.MaxLength - fieldValue.Length - 1 : 32;
            
            if (missingLen <= 0)
                return fieldValue;
            // missingLen is known to be positive here, so .Value is set.
            fieldValue += "-" + RandomString(missingLen.Value);

            while (CheckLiveForValue(listId,contentId,siteLanguageId,listColumn,fieldValue))
            {
                fieldValue = GenerateUniqueValue(listId, contentId, siteLanguageId, listColumn, fieldValue);
            }

            return fieldValue;
        }



        
        /// <summary>
        /// Adds one language row to an item. With contentId null it creates a new Content row, a
        /// new bundle and an Add task. With a contentId it copies the newest bundle under a new
        /// guid and adds this language's row to the copy. The values are checked against column
        /// metadata, defaults are evaluated, uniqueness is enforced and files are handled; then a
        /// single INSERT runs and non-multi-language columns are copied to the bundle's other rows.
        /// On success InsertedId and ContentId are set; otherwise only alerts are returned.
        /// </summary>
        public static InsertResult InsertListItem(int listId, Guid? contentId, Guid siteLanguageId,
            NameValueCollection values, UserViewModel user, HttpFileCollectionBase files)
        {

            // Starts as Fail; only the last step of the successful path sets Success.
            InsertResult result = new InsertResult
            {
                ResultType = ResultType.Fail
            };
            //Task Control
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, user.Id);

            // Adding a language to existing content requires this user to hold the item's task in
            // Editing status.
            if (contentId != null)
            {
                if (taskStatus == null || taskStatus != ListItemTaskStatus.Editing)
                {
                    result.Alerts.Add(new Alert("Üzerinize almadığınız bir kayda ekleyemezsiniz.", NotificationType.Error));
                    return result;
                }
            }

            // A brand-new item requires TakeOver status, asked for with a null contentId.
            if (contentId == null)
            {
                if (taskStatus == null || taskStatus != ListItemTaskStatus.TakeOver)
                {
                    result.Alerts.Add(new Alert("WorkFlow tanımında bu task için yetkiniz bulunmamaktadır.", NotificationType.Error));
                    return result;
                }
            }
          

            //Task Control

            try
            {


            
            // The context serves only to provide its SqlConnection for the hand-built INSERT.
            using (var context = new MCMSContext())
            {
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                // Type 26 columns are left out of the required check because their content arrives
                // in files, not values; the file branch does its own required check.
                var listColumnsRequired =
                    listColumns.Where(
                        x =>
                            x.IsRequired == true &&
                            !(x.Type == 26))
                        .ToList();

                // When content already exists, empty type 17 values are allowed, because the loop
                // below copies the previous stored value instead.
                if (contentId != null)
                {
                    listColumnsRequired = listColumnsRequired.Where(x=>!(x.Type==17)).ToList();
                }

                // A required column fails only when it has no DefaultInsertValue and either no
                // matching key was posted or its value is empty. Keys are compared lower-cased
                // with en-US rules, and NameValueCollection's indexer ignores case by default, so
                // "title" finds "Title".
                foreach (var requiredColumn in listColumnsRequired)
                {
                    if (requiredColumn.DefaultInsertValue == null &&
                        (!values.AllKeys.Any(k => k.ToLower(new CultureInfo("en-US")) == requiredColumn.FieldName.ToLower(new CultureInfo("en-US"))) ||
                         string.IsNullOrEmpty(values[requiredColumn.FieldName])))
                    {
                        result.Alerts.Add(new Alert(requiredColumn.Title +" Alanı boş geçilemez.",NotificationType.Error));
                    }
                }

                // Returns every missing-field alert together before any default is evaluated or
                // any SQL runs.
                if (result.Alerts.Any())
                    return result;

                var connection = ((SqlConnection)context.Database.Connection);


                // Changes only this in-memory column list, so a Title without its own default uses
                // "DateTime.Now()" for this insert without altering stored metadata.
                int index = listColumns.FindIndex(i => i.FieldName == "Title" && string.IsNullOrWhiteSpace(i.DefaultInsertValue));
                if (index > -1)
                {
                    listColumns[index].DefaultInsertValue = "DateTime.Now()";
                }

                var command = new SqlCommand("", connection);

                // The column list and the value list grow in step. Each column appended to
                // sqlTableCol must add exactly one value, either an @{columnId} parameter such as
                // @42 or a sub-select.
                var sqlTableCol = new StringBuilder();
                var sqlValues = new StringBuilder();

                foreach (var listColumn in listColumns)
                {
                    // Id is generated by the database and returned by SCOPE_IDENTITY below.
                    if (listColumn.FieldName != "Id")
                    {
                        string insertFieldValue = string.Empty;
                        // Finds the posted key whatever its case so the value can be read; without
                        // a key insertFieldValue stays empty.
                        var valueKey =
                        values.AllKeys.FirstOrDefault(
                            v => v.ToLower(new CultureInfo("en-US")) == listColumn.FieldName.ToLower(new CultureInfo("en-US")));

                        if (valueKey != null)
                            insertFieldValue = values[valueKey];
                        //Set Default Insert Value2
                        if (listColumn.DefaultInsertValue != null && insertFieldValue.IsNull())
                        {
                            // The default is an expression text compiled with ExpressionEvaluator.
                            // ContentHelper sees the posted values, User wraps the current user
                            // and ConvertHelper offers conversions. "User.Id" yields the current
                            // user's id, and "DateTime.Now()" the current time.
                            object defaultValue = null;
                            try
                            {
                                // Compiled afresh for every column and call; nothing is cached.
                                CompiledExpression e = new CompiledExpression(listColumn.DefaultInsertValue);

                                e.RegisterDefaultTypes();
                                e.RegisterType("ContentHelper", new Helpers.ContentHelper(values));
                                e.RegisterType("User", new Helpers.UserHelper(user));
                                e.RegisterType("ConvertHelper", new Helpers.ConvertHelper());

                                e.Parse();
                                e.Compile();
                                defaultValue = e.Eval();
                            }
                            catch (Exception exception)
                            {
                                // A failing Title expression falls back to the current time. Any
                                // other failure adds an alert and skips the column, leaving it out
                                // of the INSERT.
                                if (listColumn.FieldName == "Title")
                                {
                                    defaultValue = DateTime.Now;
                                }
                                else
                                {
                                    result.Alerts.Add(new Alert(listColumn.Title + " varsayılan değeri hesaplanamadı: " + exception.Message, NotificationType.Error));
                                    continue;
                                }
                            }

                            // A unique column's default can be rewritten here, for example a
                            // generated slug "news" becoming "news-01234".
                            if (listColumn.IsUnique) // Klonlama için değer üretmek gerekiyor
                            {
                                defaultValue = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, defaultValue.ToString(), result.Alerts);
                            }
                            // The parameter name is the column id, so the value for column 42 is
                            // bound to @42.
                            sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                            sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                            command.Parameters.AddWithValue(listColumn.Id.ToString(), defaultValue);

                            // Writes the evaluated value back into the caller's collection, so
                            // later ContentHelper expressions in this loop and the approval hooks
                            // see it.
                            values[listColumn.FieldName] = defaultValue.ToString();
                        }
                        else
                        {
                            // When SiteLanguageId has no insert default, its value is taken from
                            // the siteLanguageId argument, not from the posted values.
                            if (listColumn.FieldName == "SiteLanguageId")
                            {
                                sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                command.Parameters.AddWithValue(listColumn.Id.ToString(), siteLanguageId);
                            }
                            // File columns enter this block even without a posted key; other
                            // columns only when their key was posted.
                            if (listColumn.Type == 26 ||
                                values.AllKeys.Any(
                                    v =>
                                        v.ToLower(new CultureInfo("en-US")) ==
                                        listColumn.FieldName.ToLower(new CultureInfo("en-US"))))
                            {
                                // An empty type 17 value on an edit of a non-multi-language column
                                // keeps the previous stored value. Otherwise the column is either
                                // reported as required or left out.
                                if (string.IsNullOrEmpty(values[listColumn.FieldName]) && listColumn.Type == 17) // PassWord
                                {
                                    //Editing
                                    if (contentId != null && !listColumn.IsMultiLanguage)
                                    {
                                        sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                       // The newest History row of this content in any language,
                                       // used only for its Id.
                                       var liveList = GetLastListItemVersionByListIdContentId(listId, contentId.Value);
                                        
                                       
                                        if (liveList.Rows.Count > 0)
                                        {


                                            // Copies the stored value with a sub-select so it is
                                            // not hashed again, e.g. "(SELECT Password FROM
                                            // UsersHistory WHERE Id=57 )".
                                            sqlValues.Append((sqlValues.Length == 0 ? "" : ",") +
                                                             string.Format(
                                                                 "(SELECT {0} FROM {1} WHERE Id={2} )",
                                                                 listColumn.FieldName, list.TableName + "History",
                                                                 liveList.Rows[0]["Id"]));
                                        }



                                    }
                                    else
                                    {
                                        if (listColumn.IsRequired)
                                        {
                                            result.Alerts.Add(new Alert(listColumn.Title +" Alanı boş geçilemez.", NotificationType.Error));

                                        }
                                    }
                                }
                                else if (values[listColumn.FieldName] == null && listColumn.Type != 26)
                                {
                                    // A key that is present with a null value stores NULL.
                                    sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                    sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                    command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                }
                                else // normalized value
                                {

                                    // From here the posted value is converted according to the
                                    // column type.
                                    var fieldValue = values[listColumn.FieldName];
                                    // The value bound below is the one returned here, which can
                                    // carry a generated suffix.
                                    if (listColumn.IsUnique) // Klonlama için değer üretmek gerekiyor
                                    {
                                        fieldValue = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, fieldValue, result.Alerts);
                                    }

                                    // Length limits are checked on the posted value, not on the
                                    // possibly suffixed one from the uniqueness step.
                                    if (listColumn.MinLength != null && (values[listColumn.FieldName].Length < listColumn.MinLength))
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Minimum Uzunluk : " + listColumn.MinLength, NotificationType.Error));
                                    }
                                    if (listColumn.MaxLength != null && (values[listColumn.FieldName].Length > listColumn.MaxLength))
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Maximum Uzunluk : " + listColumn.MaxLength, NotificationType.Error));

                                    }

                                    // Parsed with the current culture; text that does not parse is
                                    // stored as NULL without an alert, even for required columns.
                                    if (listColumn.Type == 9 || listColumn.Type == 22) // DateTime
                                    {
                                        DateTime valueOfDate = new DateTime();
                                        sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                        if (DateTime.TryParse(fieldValue, out valueOfDate))
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(), valueOfDate);
                                        else
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);

                                    }
                                    else if (listColumn.Type == 19) // Decimal
                                    {
                                        // Text that does not parse adds an alert for required
                                        // columns. The placeholder is then left without a
                                        // parameter, but the alert stops the method before the
                                        // INSERT runs.
                                        sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);

                                        decimal valueOfDecimal;
                                        if (decimal.TryParse(fieldValue, out valueOfDecimal))
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(), valueOfDecimal);
                                        else
                                        {
                                            if (listColumn.IsRequired)
                                            {
                                                result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);

                                            }
                                        }
                                    }
                                    else if (listColumn.Type == 3 || listColumn.Type == 24) // Html Editör
                                    {
                                        // Types 3 and 24 are stored HTML-decoded, so "&lt;p&gt;"
                                        // is saved as "<p>". Empty text is stored as NULL.
                                        sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                        if (string.IsNullOrEmpty(fieldValue))
                                        {
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);

                                        }
                                        else
                                        {
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                            HttpUtility.HtmlDecode(fieldValue));

                                        }

                                    }
                                    else if (listColumn.Type == 26) // Single File
                                    {
                                        // Finds the posted key for the file column, if any; its
                                        // value is compared with the "remove" marker below.
                                        var allKey = values.AllKeys.FirstOrDefault(
                                            v =>
                                                v.ToLower(new CultureInfo("en-US")) ==
                                                listColumn.FieldName.ToLower(new CultureInfo("en-US")));

                                        // A posted value of "remove" clears the file. For
                                        // database-stored files the NULL is typed as VarBinary. A
                                        // DBNull added with AddWithValue is sent as nvarchar,
                                        // which SQL Server will not convert implicitly to
                                        // varbinary.
                                        if (allKey != null && values[allKey] == "remove")
                                        {
                                            //Silme İşlemi
                                            if (listColumn.IsRequired)
                                            {
                                                result.Alerts.Add(new Alert(listColumn.Title+" Alanı boş geçilemez.", NotificationType.Error));

                                            }
                                            sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                            sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                            if (listColumn.IsStoredInDb)
                                            {

                                                command.Parameters.Add(listColumn.Id.ToString(), SqlDbType.VarBinary);
                                                command.Parameters[listColumn.Id.ToString()].IsNullable = true;
                                                command.Parameters[listColumn.Id.ToString()].Value = DBNull.Value;
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);

                                            }
                                        }
                                        else if (files == null || files[listColumn.FieldName] == null)
                                        {
                                            //File uplaod olmayan fieldsa değeri ver.
                                            //Editing
                                            if (contentId != null && !listColumn.IsMultiLanguage)
                                            {
                                                // Nothing uploaded: an edit of a non-multi-language
                                                // file column carries over the newest stored value
                                                // with a sub-select. A new item or a multi-language
                                                // column gets an alert if required and is otherwise
                                                // left out.
                                                sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") +
                                                                   listColumn.FieldName);

                                                // Only the Id of the newest row in any language is
                                                // needed to point the sub-select at the stored
                                                // value.
                                                var liveList = GetLastListItemVersionByListIdContentId(listId, contentId.Value);

                                                if (liveList.Rows.Count > 0)
                                                {

                                                    sqlValues.Append((sqlValues.Length == 0 ? "" : ",") +
                                                                     string.Format(
                                                                         "(SELECT {0} FROM {1} WHERE Id={2} )",
                                                                         listColumn.FieldName, list.TableName + "History",
                                                                         liveList.Rows[0]["Id"]));
                                                }




                                            }
                                            else
                                            {
                                                if (listColumn.IsRequired)
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title+" Alanı boş geçilemez.", NotificationType.Error));

                                                }
                                            }
                                        }
                                        else
                                        {
                                            #region Insert New File
                                            // A new upload is stored either as bytes in the column
                                            // or as a file on disk whose relative path goes into
                                            // the column.
                                            sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                            sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                            if (listColumn.IsStoredInDb)
                                            {
                                                // Reads exactly ContentLength bytes from the
                                                // uploaded stream into the parameter.
                                                byte[] inputByte = null;
                                                // attach the file input stream to the blob
                                                var inputStream = files[listColumn.FieldName].InputStream;
                                                // Closing the reader also closes the stream it
                                                // wraps; the later stream calls act on an already
                                                // closed stream.
                                                BinaryReader br = new BinaryReader(inputStream);
                                                inputByte = br.ReadBytes(files[listColumn.FieldName].ContentLength);
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(), inputByte);
                                                br.Close();
                                                br.Dispose();
                                                inputStream.Close();
                                                inputStream.Dispose();
                                            }
                                            else if (ServerScriptExtensions.Contains(Path.GetExtension(files[listColumn.FieldName].FileName).Trim().ToLowerInvariant()))
                                            {
                                                // The comparison uses the trimmed, lower-cased
                                                // extension, so "page.ASPX" is rejected. The column
                                                // has a placeholder but no parameter, and the alert
                                                // returns the method before the INSERT.
                                                result.Alerts.Add(new Alert(listColumn.Title + " için bu dosya türü yüklenemez.", NotificationType.Error));
                                            }
                                            else
                                            {
                                                // Creates ~/documents, ~/documents/file and the
                                                // per-table folder when missing, since SaveAs does
                                                // not create folders.
                                                if (!Directory.Exists(HostingEnvironment.MapPath( "~/documents"))) 
                                                {
 
                                                    Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents")); 
                                                } 
                                                if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file")))
                                                {
                                                    Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents/file"));
                                                }

                                                if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file/"+list.TableName)))
                                                {
                                                    Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents/file/" + list.TableName));
                                                }
                                                // The stored path is
                                                // "/documents/file/{TableName}/{original name}-{new
                                                // guid}{extension}". Two uploads of "report.pdf" to
                                                // list News therefore get different names under
                                                // /documents/file/News.
                                                var fileName = string.Format("/documents/file/{0}/{1}-{2}{3}",
                                                            list.TableName,
                                                            Path.GetFileNameWithoutExtension(files[listColumn.FieldName].FileName),
                                                            Guid.NewGuid().ToString(),
                                                            Path.GetExtension(files[listColumn.FieldName].FileName));
                                                // Maps the app-relative path to a physical path and
                                                // writes the file before the INSERT runs.
                                                files[listColumn.FieldName].SaveAs(
                                                    HostingEnvironment.MapPath("~" + fileName));
                                                // The database keeps the relative path, not the
                                                // physical one.
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(), fileName);

                                            }
                                            #endregion
                                        }
                                    }
                                    else
                                    {


                                        sqlTableCol.Append((sqlTableCol.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        sqlValues.Append((sqlValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);

                                        // Type 17 values are hashed with
                                        // FormsAuthentication.HashPasswordForStoringInConfigFile
                                        // using "md5", and only the hash is bound.
                                        if (listColumn.Type == 17) // Şifre alanı
                                        {
                                            fieldValue = FormsAuthentication.HashPasswordForStoringInConfigFile(fieldValue, "md5");
                                        }

                                        command.Parameters.AddWithValue(listColumn.Id.ToString(), fieldValue);
                                    }

                                }
                            }
                        }
                    }


                }

                // Any alert from the column loop returns before the connection opens, so no
                // Content row, bundle or task is created.
                if (result.Alerts.Any())
                    return result;



                // These two columns are not in list metadata and are always appended last.
                sqlTableCol.Append(",BundleGuid");
                sqlValues.Append(",@BundleGuid");

                sqlTableCol.Append(",ContentId");
                sqlValues.Append(",@ContentId");


                // Only the column list gets its closing parenthesis here; the value list's
                // parentheses come from the command text. The result looks like "INSERT INTO
                // [NewsHistory] (Title,Slug,...,BundleGuid,ContentId) VALUES
                // (@5,@6,...,@BundleGuid,@ContentId) SELECT SCOPE_IDENTITY()".
                sqlTableCol.Append(")");

                // SCOPE_IDENTITY returns the new History Id as a decimal in the same batch.
                command.CommandText = "INSERT INTO [" + list.TableName + "History] (" + sqlTableCol + " VALUES (" + sqlValues + ") SELECT SCOPE_IDENTITY()";

                try
                {
                    connection.Open();
                    
                    // Every insert writes into a new bundle, whether the content is new or
                    // existing.
                    Guid bundleGuid = Guid.NewGuid();
                    ContentViewModel newContent;

                    // A new item starts as neither live nor deleted; it only becomes live when
                    // approval publishes it.
                    if (contentId == null)
                    {
                        newContent = InsertContent(new ContentViewModel
                        {
                            IsLive = false,
                            IsDeleted = false
                        });

                        
                    }
                    else
                    {
                        // An unknown contentId adds an alert and returns; the finally block below
                        // still closes the connection.
                        newContent = GetContentById(contentId.Value);

                        if (newContent == null)
                        {
                            result.Alerts.Add(new Alert("Bu ContentId ile ilişkili kayıt bulunamadı.",NotificationType.Error));
                            return result;
                        }
                       
                        // Copies every language row of the newest bundle under the new guid first,
                        // so the new bundle holds the other languages plus the row inserted below.
                        // TakeVersionCopy opens its own connection.
                        TakeVersionCopy(listId, contentId.Value, bundleGuid);
                    }

                    // Set only in memory; it is saved by UpdateContent when a new task is created,
                    // and not on the existing-task path.
                    newContent.LiveBundleGuid = bundleGuid;

                    command.Parameters.AddWithValue("BundleGuid", bundleGuid);
                    command.Parameters.AddWithValue("ContentId", newContent.Id);

                    // Runs the INSERT; the scalar result is the new History row Id.
                    var insertedListItemId = command.ExecuteScalar();
                    var noMultiLanguageColumns =
                        listColumns.Where(
                            c => !c.IsMultiLanguage && c.FieldName != "Id" && c.FieldName != "SiteLanguageId").ToList();

                    // Copies every non-multi-language column from the new row to the other rows of
                    // the same bundle, so shared fields agree across languages. A Price saved with
                    // the L2 row overwrites Price in the bundle's L1 row.
                    if(noMultiLanguageColumns.Any()) // Insert işlemi sonrası MultiLanguageFalzse false olan bütün fieldları o Guid ile eşitler
                    {
                        // One setter per shared column, e.g.
                        // "[NewsHistory].Price=SourceTable.Price".
                        string[] columnSetters = noMultiLanguageColumns.Select(c=> "[" + list.TableName + "History]."+ c.FieldName + "=SourceTable." + c.FieldName).ToArray();
                        string columnSetter = string.Join(",", columnSetters);
                        

                        SqlCommand reUpdateCommand = new SqlCommand();
                        reUpdateCommand.Connection = connection;

                        // A self-join: target rows are all rows of the new bundle except the
                        // inserted one, and the source is the inserted row.
                        reUpdateCommand.CommandText = @"UPDATE
                                                            [" + list.TableName + @"History] 
                                                          SET " + columnSetter + @"
                                                          FROM
                                                                [" + list.TableName + @"History]
                                                          INNER JOIN
                                                                [" + list.TableName + @"History] as SourceTable
                                                          ON
                                                               [" + list.TableName + @"History] .BundleGuid = @NewBundleGuid 
	                                                            And [" + list.TableName + @"History].Id<>@InsertedId 
	                                                            And SourceTable.Id=@InsertedId ";

                        reUpdateCommand.Parameters.AddWithValue("NewBundleGuid", bundleGuid);
                        reUpdateCommand.Parameters.AddWithValue("InsertedId", insertedListItemId);

                        reUpdateCommand.ExecuteNonQuery();

                    }





                    // Content without a task gets a new Add task. Create and TakeOver history
                    // entries are written and the task id is saved on the content, which also
                    // saves LiveBundleGuid.
                    if (newContent.TaskId == null)
                    {
                        //Task Oluştur
                     
                        var task = TaskManager.NewTask(listId, bundleGuid, user.Id, TaskType.Add, newContent.Id);
                    
                        // The History rows inserted above stay in place when no task can be
                        // created.
                        if (task == null)
                        {
                            result.Alerts.Add(new Alert("Bu task için yetkiniz yok veya Listenin WorkFlow kaydı tanımlı değil.", NotificationType.Error));
                            return result;
                        }
                        using (var taskHistoryBso = new TaskHistoryBSO())
                        {
                            taskHistoryBso.InsertTaskHistoryFromTask(task, (int) TaskActionType.Create, null);
                            taskHistoryBso.InsertTaskHistoryFromTask(task, (int) TaskActionType.TakeOver, null);

                        }

                        newContent.TaskId = task.Id;
                        UpdateContent(newContent);
                    }
                    else
                    {
                        //Insert

                        var task = TaskManager.GetTaskById(newContent.TaskId.Value);
                        // Content with a task keeps it; the task is pointed at the new bundle,
                        // reloaded, and an InsertLang entry is logged.
                        task.BundleGuid = bundleGuid;
                        TaskManager.UpdateFromViewModel(task);
                        task = TaskManager.GetTaskById(task.Id);
                        using (var taskHistoryBso = new TaskHistoryBSO())
                        {
                            taskHistoryBso.InsertTaskHistoryFromTask(task, (int) TaskActionType.InsertLang, null);
                        }
                    }


                    // The decimal from SCOPE_IDENTITY is converted to int.
                    result.InsertedId = Convert.ToInt32(insertedListItemId);
                    result.ContentId = newContent.Id;
                    result.ResultType = ResultType.Success;
                    
                }
                catch (Exception e)
                {
                    // Database errors become alerts, with the inner exception's message added when
                    // there is one; ResultType stays Fail.
                    result.Alerts.Add(new Alert()
                    {
                        Message = e.Message,
                        NotificationType = NotificationType.Error
                    });
                    if (e.InnerException != null)
                    {
                        result.Alerts.Add(new Alert()
                        {
                            Message = e.InnerException.Message,
                            NotificationType = NotificationType.Error
                        });
                    }
                }
                finally
                {


                    // Closed on every path through the inner try, including the early return for
                    // unknown content.
                    connection.Close();
                }
            }
            }
            catch (Exception e)
            {
                // Catches failures outside the inner try, for example in the task lookup results,
                // metadata reads or file handling, and reports them as alerts.
                result.Alerts.Add(new Alert()
                {
                    Message = e.Message,
                    NotificationType = NotificationType.Error
                });
                if (e.InnerException != null)
                {
                    result.Alerts.Add(new Alert()
                    {
                        Message = e.InnerException.Message,
                        NotificationType = NotificationType.Error
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// Copies every row of the content's newest bundle, one per language, as new History rows
        /// under guid. The new rows get new Ids, so the copy becomes the newest bundle. Content
        /// with no History rows is left unchanged.
        /// </summary>
        public static void TakeVersionCopy(int listId, Guid contentId, Guid guid)
        {


            try
            {
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);



                using (var context = new MCMSContext())
                {
                    var connection = ((SqlConnection)context.Database.Connection);
                    try
                    {
                        connection.Open();


                        // The bundle of the row with the highest Id is taken as the newest for the
                        // content.
                        var selectCommand = new SqlCommand()
                        {
                            Connection = connection,
                            CommandText = @"SELECT TOP 1 BundleGuid From [" + list.TableName +
                            "History] WHERE ContentId=@ContentId ORDER By Id Desc"
                        };
                        selectCommand.Parameters.AddWithValue("ContentId", contentId);
                        var oldBundleGuidResult = selectCommand.ExecuteScalar();


                        // ExecuteScalar returns null when the content has no History rows, and
                        // then nothing is copied.
                        if (oldBundleGuidResult != null)
                        {
                            // The column list comes from metadata minus Id and includes ContentId
                            // and SiteLanguageId. BundleGuid is not a metadata column, so it is
                            // supplied separately.
                            string[] columnNames =
                                listColumns.Where(c => c.FieldName != "Id").Select(c => c.FieldName).ToArray();
                            string columns = string.Join(",", columnNames);

                            SqlCommand command = new SqlCommand();
                            command.Connection = connection;


                            command.CommandText = @"INSERT INTO [" + list.TableName + "History] (" + columns + ",BundleGuid) SELECT " + columns + ", @NewBundleGuid From [" +
                                                  list.TableName + "History] WHERE BundleGuid=@OldBundleGuid";


                            command.Parameters.AddWithValue("NewBundleGuid", guid);
                            command.Parameters.AddWithValue("OldBundleGuid", oldBundleGuidResult);
                            command.ExecuteNonQuery();

                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
                    
                }
            }
            finally
            {
               
               
            }
        }
        /// <summary>
        /// Ensures the user holds the item's task for editing, updates the language row, and then
        /// approves. When the status is null or TakeOver it first calls TaskManager.TakeOver with
        /// an Edit task type. Any other status goes straight to the update, which itself requires
        /// Editing.
        /// </summary>
        public static UpdateResult UpdateAndApproveListItem(string listName, Guid contentId, Guid siteLanguageId, NameValueCollection values, Guid userId, HttpFileCollectionBase files)
        {
            UpdateResult result = new UpdateResult
            {
                ResultType = ResultType.Fail
            };
            var list = GetListByListName(listName);
            if (list == null)
            {
                result.Alerts.Add(new Alert("Liste Bulunamadı", NotificationType.Error));
                return result;
            }

            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, userId);

            if (taskStatus == null || taskStatus == ListItemTaskStatus.TakeOver)
            {
                TaskManager.TakeOver(list.Id, contentId, userId, TaskType.Edit);
            }

            var user = UserManager.GetUserByUserId(userId);
            // Replaces the initial Fail result with the update result.
            result = UpdateListItem(list.Id, contentId, siteLanguageId, values, user, files);

            if (result.ResultType == ResultType.Success)
            {
                // On success the approval result replaces the update result, so only the
                // approval's alerts and row count are returned.
                result = ApproveListItem(list, contentId, siteLanguageId, values, user, null);
            }



            return result;
        }
        /// <summary>
        /// Every call starts a new bundle: the newest bundle is copied, the task and content are
        /// pointed at the copy, and then only this language's row in the copy is updated. Earlier
        /// bundles stay as history. Posted keys are matched to metadata columns; defaults,
        /// uniqueness, files and type conversion decide each SET item. After a successful UPDATE,
        /// shared columns are copied to the bundle's other language rows.
        /// </summary>
        public static UpdateResult UpdateListItem(int listId, Guid contentId, Guid siteLanguageId, NameValueCollection values, UserViewModel user, HttpFileCollectionBase files)
        {
            UpdateResult result = new UpdateResult
            {
                ResultType = ResultType.Fail
            };


           

            //Task Control
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, user.Id);

            // Only a user whose task status for this item is Editing may change it; the content id
            // is added to the message.
            if (taskStatus == null || taskStatus != ListItemTaskStatus.Editing)
            {
                result.Alerts.Add(new Alert("Üzerinize almadığınız bir kaydı değiştirip kaydedemezsiniz. ContentId=" + contentId,NotificationType.Error));
                return result;
            }
            //Task Control

            try
            {


              
                // The content must already have a task; reading TaskId.Value on null throws, which
                // the outer catch turns into an alert.
                var content = GetContentById(contentId);

                var liveTaskId = content.TaskId;
                var task = TaskManager.GetTaskById(liveTaskId.Value);


                // The order matters: the copy must exist under the new guid before the task points
                // at it. The UPDATE below matches rows by task.BundleGuid.
                Guid bundleGuid = Guid.NewGuid();

                TakeVersionCopy(listId, contentId, bundleGuid);

                task.BundleGuid = bundleGuid;
                TaskManager.UpdateFromViewModel(task);
                content.LiveBundleGuid = bundleGuid;
                // The content now names the working bundle as its LiveBundleGuid.
                UpdateContent(content);


                // Reloaded so the UpdateBundle history entry records the task as stored.
                task = TaskManager.GetTaskById(task.Id);
                using (var taskHistoryBso = new TaskHistoryBSO())
                {
                    taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.UpdateBundle);
                }


                using (var context = new MCMSContext())
                {
                    var list = GetListById(listId);
                    var listColumns = GetListColumnsByListId(listId);

                    // As on insert, this gives Title an in-memory update default of
                    // "DateTime.Now()" when it has none.
                    var index = listColumns.FindIndex(i => i.FieldName == "Title" && string.IsNullOrWhiteSpace(i.DefaultUpdateValue));
                    if (index > -1)
                    {
                        listColumns[index].DefaultUpdateValue = "DateTime.Now()";
                    }

                    var connection = ((SqlConnection)context.Database.Connection);



                    var command = new SqlCommand("", connection);

                    var sqlCommand = new StringBuilder();

                    // The SET items are collected in sqlCommand and joined to this text once the
                    // loop ends.
                    command.CommandText = "UPDATE  [" + list.TableName + "History] SET ";


                    foreach (var listColumn in listColumns)
                    {
                        // Id and SiteLanguageId are never part of the SET list.
                        if (listColumn.FieldName != "Id" && listColumn.FieldName != "SiteLanguageId")
                        {
                            // Case-insensitive test for a posted key. A column without a key is
                            // left out of the SET list unless it has an update default or is a
                            // file column, so it keeps the value from the copied bundle.
                            bool valueContains = values.AllKeys.Any(
                                v =>
                                    v.ToLower(new CultureInfo("en-US")) ==
                                    listColumn.FieldName.ToLower(new CultureInfo("en-US")));
                            string value = null;
                            if (valueContains)
                            {
                                value = values[listColumn.FieldName];
                            }


                            //Set Default Update Value
                            if (listColumn.DefaultUpdateValue != null && string.IsNullOrEmpty(value))
                            {
                                // Update defaults apply when the value is missing or empty. The
                                // expression setup is the same as for insert defaults.
                                object defaultValue = null;
                                try
                                {
                                    CompiledExpression e = new CompiledExpression(listColumn.DefaultUpdateValue);

                                    e.RegisterDefaultTypes();
                                    e.RegisterType("ContentHelper", new Helpers.ContentHelper(values));
                                    e.RegisterType("User", new Helpers.UserHelper(user));
                                    e.RegisterType("ConvertHelper", new Helpers.ConvertHelper());
                                    e.Parse();
                                    e.Compile();
                                    defaultValue = e.Eval();
                                }
                                catch (Exception exception)
                                {
                                    // As on insert, a failing Title expression falls back to the
                                    // current time, and any other failure skips the column with an
                                    // alert.
                                    if (listColumn.FieldName == "Title")
                                    {
                                        defaultValue = DateTime.Now;
                                    }
                                    else
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " varsayılan değeri hesaplanamadı: " + exception.Message, NotificationType.Error));
                                        continue;
                                    }
                                }
                                // For unique columns the possibly suffixed value is bound; other
                                // columns bind the evaluated value as is.
                                if (listColumn.IsUnique) // Klonlama için değer üretmek gerekiyor
                                {

                                    value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, defaultValue.ToString(), result.Alerts);
                                    

                                    command.Parameters.AddWithValue(listColumn.Id.ToString(), value);


                                }
                                else
                                {
                                    command.Parameters.AddWithValue(listColumn.Id.ToString(), defaultValue);

                                }
                                sqlCommand.Append((sqlCommand.Length == 0 ? "" : ",") + listColumn.FieldName + "=" + "@" + listColumn.Id);
                                // Writes the evaluated default, before any uniqueness suffix, back
                                // into values for later expressions and the approval hooks.
                                values[listColumn.FieldName] = defaultValue.ToString();
                            }
                            else if (listColumn.Type == 26)
                            {
                                //File define

                                var allKey = values.AllKeys.FirstOrDefault(
                                    v =>
                                        v.ToLower(new CultureInfo("en-US")) ==
                                        listColumn.FieldName.ToLower(new CultureInfo("en-US")));

                                // "remove" clears the file column, typing NULL as VarBinary for
                                // database-stored files for the same reason as on insert.
                                if (allKey != null && values[allKey] == "remove")
                                {
                                    //Silme İşlemi
                                    if (listColumn.IsRequired)
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                    }
                                    sqlCommand.Append((sqlCommand.Length == 0 ? "" : ",") + listColumn.FieldName + "=" + "@" + listColumn.Id);

                                   
                                    if (listColumn.IsStoredInDb)
                                    {

                                        command.Parameters.Add(listColumn.Id.ToString(), SqlDbType.VarBinary);
                                        command.Parameters[listColumn.Id.ToString()].IsNullable = true;
                                        command.Parameters[listColumn.Id.ToString()].Value = DBNull.Value;
                                    }
                                    else
                                    {
                                        command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);

                                    }



                                }
                                else if (value != null || (files != null && files[listColumn.FieldName] != null))
                                {
                                    // A posted text value for a file column, such as an existing
                                    // path, is stored as given. With no value and no upload the
                                    // column is left out and keeps the copied file.
                                    if (value != null) // Önceki değeri korrr
                                    {
                                        sqlCommand.Append((sqlCommand.Length == 0 ? "" : ",") + listColumn.FieldName + "=" + "@" + listColumn.Id);
                                        command.Parameters.AddWithValue(listColumn.Id.ToString(), value);

                                    }
                                    else
                                    {

                                        // Reads the uploaded bytes into the column, as on insert.
                                        if (listColumn.IsStoredInDb)
                                        {
                                            byte[] inputByte = null;
                                            // attach the file input stream to the blob
                                            var inputStream = files[listColumn.FieldName].InputStream;
                                            BinaryReader br = new BinaryReader(inputStream);
                                            inputByte = br.ReadBytes(files[listColumn.FieldName].ContentLength);

                                            sqlCommand.Append((sqlCommand.Length == 0 ? "" : ",") +
                                                              listColumn.FieldName + "=" + "@" + listColumn.Id);
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                                inputByte);

                                            br.Close();
                                            br.Dispose();

                                            inputStream.Close();
                                            inputStream.Dispose();
                                        }
                                        else if (ServerScriptExtensions.Contains(Path.GetExtension(files[listColumn.FieldName].FileName).Trim().ToLowerInvariant()))
                                        {
                                            // A blocked extension adds an alert; no SET item is
                                            // added and the alert stops the method before the
                                            // UPDATE.
                                            result.Alerts.Add(new Alert(listColumn.Title + " için bu dosya türü yüklenemez.", NotificationType.Error));
                                        }
                                        else
                                        {
                                            // Creates the upload folders on demand, with the same
                                            // layout and naming as on insert.
                                            if (!Directory.Exists(HostingEnvironment.MapPath("~/documents")))
                                            {

                                                Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents"));
                                            }
                                            if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file")))
                                            {
                                                Directory.CreateDirectory(
                                                    HostingEnvironment.MapPath("~/documents/file"));
                                            }

                                            if (
                                                !Directory.Exists(HostingEnvironment.MapPath("~/documents/file/" +
                                                                                             list.TableName)))
                                            {
                                                Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents/file/" + list.TableName));
                                            }
                                            var fileName = string.Format("/documents/file/{0}/{1}-{2}{3}",
                                               list.TableName,
                                               Path.GetFileNameWithoutExtension(
                                                    files[listColumn.FieldName].FileName),
                                               Guid.NewGuid().ToString(),
                                               Path.GetExtension(files[listColumn.FieldName].FileName));
                                            files[listColumn.FieldName].SaveAs(
                                                HostingEnvironment.MapPath("~" + fileName));

                                            sqlCommand.Append((sqlCommand.Length == 0 ? "" : ",") + listColumn.FieldName + "=" + "@" + listColumn.Id);
                                            command.Parameters.AddWithValue(listColumn.Id.ToString(), fileName);

                                        }
                                    }

                                }
                            }
                            else if (
                                values.AllKeys.Any(
                                    v =>
                                        v.ToLower(new CultureInfo("en-US")) ==
                                        listColumn.FieldName.ToLower(new CultureInfo("en-US"))))
                            {
                                //Normal fields

                                if (!(listColumn.Type == 17 && string.IsNullOrEmpty(value)))
                                {
                                    // An empty type 17 value is left out of the SET list, so the
                                    // hash copied from the previous bundle stays.
                                    sqlCommand.Append((sqlCommand.Length == 0 ? "" : ",") + listColumn.FieldName + "=" + "@" +
                                                      listColumn.Id);
                                    if (listColumn.FieldName == "SiteLanguageId")
                                    {
                                        command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                            1);
                                    }
                                    else if (values[listColumn.FieldName] == null)
                                    {
                                        // A present key with a null value stores NULL. For unique
                                        // columns the check still runs on null, which
                                        // CheckLiveForValue tests with IS NULL.
                                        if (listColumn.IsUnique) // Klonlama için değer üretmek gerekiyor
                                        {
                                            value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, null, result.Alerts);
                                        }
                                        command.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                    }
                                    else
                                    {

                                        // Length limits are again checked on the posted value, not
                                        // on the possibly suffixed one.
                                        if (listColumn.IsUnique) // Klonlama için değer üretmek gerekiyor
                                        {
                                            value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, value.ToString(), result.Alerts);
                                        }
                                        if (listColumn.MinLength != null && (values[listColumn.FieldName].Length < listColumn.MinLength))
                                        {
                                            result.Alerts.Add(new Alert(listColumn.Title + " Minimum Uzunluk : " + listColumn.MinLength, NotificationType.Error));
                                        }
                                        if (listColumn.MaxLength != null && (values[listColumn.FieldName].Length > listColumn.MaxLength))
                                        {
                                            result.Alerts.Add(new Alert(listColumn.Title + " Maximum Uzunluk : " + listColumn.MaxLength, NotificationType.Error));

                                        }

                                        // Unlike insert, a required date that does not parse adds
                                        // an alert instead of being stored as NULL.
                                        if (listColumn.Type == 9 || listColumn.Type == 22) // DateTime
                                        {
                                            DateTime valueOfDate = new DateTime();
                                            if (DateTime.TryParse(value, out valueOfDate))
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(), valueOfDate);
                                            else
                                            {
                                                if (listColumn.IsRequired)
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                                }
                                                else
                                                {
                                                    command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                                        DBNull.Value);
                                                }
                                            }

                                        }
                                        else if (listColumn.Type == 19) // Decimal
                                        {
                                            // Decimals follow the same rule: parsed with the
                                            // current culture, an alert if required and
                                            // unparsable, NULL otherwise.
                                            decimal valueOfDecimal;
                                            if (decimal.TryParse(value, out valueOfDecimal))
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                                    valueOfDecimal);
                                            else
                                            {
                                                if (listColumn.IsRequired)
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                                }
                                                else
                                                {
                                                    command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                                        DBNull.Value);
                                                }
                                            }
                                        }
                                        else if (listColumn.Type == 3 || listColumn.Type == 24) // Html Editör
                                        {
                                            // HTML content is stored decoded; an empty value is
                                            // NULL or, for required columns, an alert.
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                if (listColumn.IsRequired)
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                                }
                                                else
                                                {
                                                    command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                                        DBNull.Value);
                                                }
                                            }
                                            else
                                            {
                                                command.Parameters.AddWithValue(listColumn.Id.ToString(),
                                                HttpUtility.HtmlDecode(value));
                                            }

                                        }
                                        else if (listColumn.IsRequired && string.IsNullOrEmpty(value))
                                        {
                                            // Every other type fails here only when required and
                                            // empty.
                                            result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                        }
                                        else
                                        {
                                            if (listColumn.Type == 17) // Şifre alanı
                                            {
                                                // Hashed with the same FormsAuthentication md5 call
                                                // as on insert before binding.
                                                value = FormsAuthentication.HashPasswordForStoringInConfigFile(value, "md5");
                                            }

                                            command.Parameters.AddWithValue(listColumn.Id.ToString(), value);

                                        }
                                    }
                                }

                            }
                        }
                    }



                    // Alerts stop the UPDATE, but the bundle copy and the task and content changes
                    // made above stay in place.
                    if (result.Alerts.Any())
                        return result;

                    // Targets only this content and language in the working bundle. SELECT
                    // @@ROWCOUNT returns 0 when that language has no row there. If no column
                    // produced a SET item, the statement reads "SET  WHERE" and fails, and the
                    // catch below turns that into an alert.
                    command.CommandText = command.CommandText + sqlCommand + " WHERE ContentId=@contentId AND SiteLanguageId=@siteLanguageId AND BundleGuid=@bundleGuid SELECT @@ROWCOUNT";
                    command.Parameters.AddWithValue("contentId", contentId);
                    command.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                    command.Parameters.AddWithValue("bundleGuid", task.BundleGuid);

                 
              
                    try
                    {



                        connection.Open();
                        // @@ROWCOUNT is an int, so the cast below matches.
                        var affectedRows = command.ExecuteScalar();


                        result.AffectedRows = (int)affectedRows;


                        result.ResultType = ResultType.Success;

                        // Runs only after the UPDATE succeeded, copying shared columns from this
                        // language row to the bundle's other rows.
                        UpdateNoMultiLanguageFields(listId, task.BundleGuid.Value, contentId, siteLanguageId);
                    }
                    catch (Exception e)
                    {
                        // Errors from the UPDATE or the shared-column copy become alerts and
                        // ResultType stays Fail.
                        result.Alerts.Add(new Alert()
                        {
                            Message = e.Message,
                            NotificationType = NotificationType.Error
                        });
                        if (e.InnerException != null)
                        {
                            result.Alerts.Add(new Alert()
                            {
                                Message = e.InnerException.Message,
                                NotificationType = NotificationType.Error
                            });
                        }

                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures in the task and bundle steps before the UPDATE, such as content
                // without a task.
                result.Alerts.Add(new Alert()
                {
                    Message = e.Message,
                    NotificationType = NotificationType.Error
                });
                if (e.InnerException != null)
                {
                    result.Alerts.Add(new Alert()
                    {
                        Message = e.InnerException.Message,
                        NotificationType = NotificationType.Error
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the registered BeforeApprove hook and continues only if it allows. It then updates
        /// the language row again with the posted values and moves the workflow task. With no later
        /// step, the item is published, unpublished or deleted and the task terminated; otherwise
        /// the task moves to the next step unassigned. AfterApprove runs last whenever the
        /// before-hook allowed approval, even if the workflow step failed.
        /// </summary>
        public static UpdateResult ApproveListItem(ListViewModel list, Guid contentId, Guid siteLanguageId, NameValueCollection values, UserViewModel user, HttpFileCollectionBase files)
        {
            DataChangeExecuter changeExecuter = EngineContext.Current.Resolve<DataChangeExecuter>();
            // DataState.Update is passed even when approval follows a fresh insert.
            ApproveBeforeResult beforeResult = changeExecuter.BeforeApprove(list.TableName, values, DataState.Update);
            UpdateResult result = new UpdateResult();
            result.Alerts.AddRange(beforeResult.Alerts);
            result.ResultType = beforeResult.ResultType;
            if (beforeResult.IsContinue)
            {
                // This update needs the Editing status just like a direct edit, and it creates its
                // own new bundle.
                UpdateResult updateResult = UpdateListItem(list.Id, contentId, siteLanguageId, values, user, files);
                result.Alerts.AddRange(updateResult.Alerts);
                result.ResultType = updateResult.ResultType;
                result.AffectedRows = updateResult.AffectedRows;

                // A failed update returns the update's own result, without the before-hook alerts
                // gathered above.
                if (updateResult.ResultType != ResultType.Success)
                    return updateResult;



                var content=GetContentById(contentId);

                var task = TaskManager.GetTaskById(content.TaskId.Value);
                // The task and the Approved history entry use this guid before any rows exist for
                // it. TakeVersionCopy below then fills it with a copy of the bundle just updated.
                Guid bundleGuid=Guid.NewGuid();
                task.BundleGuid = bundleGuid;
                TaskManager.UpdateFromViewModel(task);
                task = TaskManager.GetTaskById(task.Id);
                using(var taskHistoryBso=new TaskHistoryBSO())
                {
                    taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.Approved);
                }


                TakeVersionCopy(list.Id, contentId, bundleGuid);

                


                using (var listWorkFlowBso = new ListWorkflowBSO())
                using (var taskBso = new TaskBSO())
                {
                    try
                    {
                        // The next step is the one with the smallest Order greater than the
                        // current step's Order within this list.
                        var currentListWorkFlow = listWorkFlowBso.GetListWorkflowById(task.WfId);
                        var nextWorkFlow =
                            (listWorkFlowBso.GetList(lw => lw.ListId == list.Id && lw.Order > currentListWorkFlow.Order)
                                .OrderBy(lw => lw.Order)).FirstOrDefault();
                        if (nextWorkFlow == null)
                        {

                            // With no further step the task type decides the outcome. UnPublish
                            // removes the live rows and clears IsLive, and Delete also sets
                            // IsDeleted.
                            if (task.TaskType == (int)TaskType.UnPublish)
                            {
                                DeleteListItemFromLive(list.Id, contentId);
                                content.IsLive = false;
                            }
                            else if (task.TaskType == (int)TaskType.Delete)
                            {
                                DeleteListItemFromLive(list.Id, contentId);
                                content.IsLive = false;
                                content.IsDeleted = true;
                            }
                            else
                            {
                                // Any other task type copies the task's bundle into the live table
                                // and records it as the content's live bundle.
                                PublishListItem(list.Id, contentId, task.BundleGuid.Value);
                                content.IsLive = true;
                                content.LiveBundleGuid = bundleGuid;
                            }


                            // Clearing TaskId frees the content for a new workflow; the row is
                            // written directly through ContentBSO.
                            content.TaskId = null;
                            var contentEntity= new Content();
                            contentEntity.InjectFrom(content);
                            using (var contentBso = new ContentBSO())
                            {
                                contentBso.Update(contentEntity);

                            }



                            // The finished task is marked terminated and an AutoFinished history
                            // entry is written.
                            task.IsTerminated = true;
                            var taskEntity = new MCMS.Common.Models.DbModels.Task();
                            taskEntity.InjectFrom(task);
                            taskBso.Update(taskEntity);
                            using (var taskHistoryBso = new TaskHistoryBSO())
                            {
                                taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.AutoFinished);
                            }
                        }
                        else
                        {
                            // At an intermediate step the task moves on unassigned and without a
                            // bundle, to be taken over at the next step.
                            task.WfId = nextWorkFlow.Id;
                            task.BundleGuid = null;
                            task.AssignedTo = null;
                            task.AssignedDate = null;

                            var taskEntity = new MCMS.Common.Models.DbModels.Task();
                            taskEntity.InjectFrom(task);
                            taskBso.Update(taskEntity);
                        }
                    }
                    catch (Exception e)
                    {
                        // Workflow errors set Fail and add the message. The rows updated above are
                        // kept and the after-hook below still runs.
                        result.ResultType = ResultType.Fail;
                        result.Alerts.Add(new Alert(e.Message, NotificationType.Error));
                    }
                }

                ApproveAfterResult afterResult = changeExecuter.AfterApprove(list.TableName, values, contentId, siteLanguageId, DataState.Update);
                result.Alerts.AddRange(afterResult.Alerts);
            }
            return result;
        }
        /// <summary>
        /// Replaces the content's live rows with the rows of bundleGuid: a DELETE by ContentId,
        /// then an INSERT ... SELECT from History. Between the two statements the content has no
        /// live rows.
        /// </summary>
        public static void PublishListItem(int listId,Guid contentId,Guid bundleGuid)
        {


            using (var context = new MCMSContext())
            {


               

                var connection = ((SqlConnection)context.Database.Connection);

                var command = new SqlCommand("", connection);
                try
                {
                    connection.Open();

                    var list = GetListById(listId);
                    // The copied columns come from metadata minus Id, so the live table must have
                    // every metadata column.
                    var listColumns = GetListColumnsByListId(listId).Where(c => c.FieldName != "Id").Select(c => c.FieldName).ToArray();
                    string columns = string.Join(",", listColumns);

                    command.CommandText = "DELETE FROM [" + list.TableName + "] WHERE ContentId=@ContentId";
                    command.Parameters.AddWithValue("ContentId", contentId);
                    command.ExecuteNonQuery();
                    command.CommandText = "INSERT INTO ["+list.TableName+"] (" + columns + ") SELECT " + columns + " FROM [" + list.TableName  + "History] WHERE BundleGuid=@bundleGuid";
                    // Cleared so the INSERT carries only @bundleGuid.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("bundleGuid", bundleGuid);
                    command.ExecuteNonQuery();

                }
                finally
                {
                  
                    connection.Close();
                }
            }
        }
        /// <summary>
        /// Removes every live row of the content in all languages; History rows are left as they
        /// are.
        /// </summary>
        public static void DeleteListItemFromLive(int listId, Guid contentId)
        {


            using (var context = new MCMSContext())
            {



                var connection = ((SqlConnection)context.Database.Connection);

                var command = new SqlCommand("", connection);
                try
                {
                    connection.Open();

                    var list = GetListById(listId);
                 
                    command.CommandText = "DELETE FROM [" + list.TableName + "] WHERE ContentId=@ContentId";
                    command.Parameters.AddWithValue("ContentId", contentId);
                    command.ExecuteNonQuery();
               

                }
                finally
                {

                    connection.Close();
                }
            }
        }
       
        /// <summary>
        /// Copies every non-multi-language column from this content's newest row in the given
        /// language to the other rows of bundleGuid. Nothing runs when all columns are
        /// multi-language.
        /// </summary>
        private static void UpdateNoMultiLanguageFields(int listId,Guid bundleGuid,Guid contentId, Guid siteLanguageId)
        {
            using (var context = new MCMSContext())
            {
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var noMultiLanguageColumns = listColumns.Where(c => !c.IsMultiLanguage && c.FieldName!="Id" && c.FieldName!="SiteLanguageId").ToList();

                if (noMultiLanguageColumns.Any())
                {
                    var connection = ((SqlConnection) context.Database.Connection);


                    // Reads the newest History row for the content and language; after
                    // UpdateListItem this is the row in the working bundle, whose Id becomes the
                    // source.
                    var siteLanguageHistory = GetListItemByListIdContentIdSitelanguageId(listId, contentId, siteLanguageId);
                    try
                    {
                        connection.Open();

                        
                        string[] columnSetters = noMultiLanguageColumns.Select(c=> "[" + list.TableName + "History]."+ c.FieldName  + "=SourceTable." + c.FieldName).ToArray();
                        string columnSetter = string.Join(",", columnSetters);
                 

                        SqlCommand command = new SqlCommand();
                        command.Connection = connection;

                        command.CommandText = @"UPDATE
                                                            [" + list.TableName + @"History] 
                                                            SET " + columnSetter + @"
                                                            FROM
                                                                [" + list.TableName + @"History]
                                                            INNER JOIN
                                                                [" + list.TableName + @"History] as SourceTable
                                                            ON
                                                                [" + list.TableName + @"History] .BundleGuid = @bundleGuid 
	                                                            And [" + list.TableName + @"History].Id<>@SourcedId 
	                                                            And SourceTable.Id=@SourcedId ";
                        command.Parameters.AddWithValue("bundleGuid", bundleGuid);
                        command.Parameters.AddWithValue("SourcedId", siteLanguageHistory["Id"]);
                        command.ExecuteNonQuery();

                    }
                    finally
                    {
                        
                        connection.Close();
                    }



                }
            }
        }

        #endregion

        #region Details

        /// <summary>
        /// Reads one row of the live table, not History, by Id. Each returned column must match a
        /// metadata FieldName exactly, otherwise First throws. DBNull.ToString() is "", so NULL
        /// columns come back as empty strings. An unknown id returns an empty collection.
        /// </summary>
        public static NameValueCollection GetListItem(int listId, int listItemId)
        {
            using (var context = new MCMSContext())
            {
                var returnValues = new NameValueCollection();

                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var connection = ((SqlConnection)context.Database.Connection);


                var command = new SqlCommand("", connection);

                command.CommandText = "SELECT * FROM  " + list.TableName+ " WHERE Id=@listItemId ";

                command.Parameters.AddWithValue("listItemId", listItemId);

                connection.Open();

                var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        returnValues.Add(listColumns.First(f => f.FieldName == reader.GetName(i)).FieldName, (reader[i].ToString()));
                    }
                }
                reader.Close();
                connection.Close();


                return returnValues;
            }
        }

        public static List<ListItemHistoryViewModel> GetListItemHistory(int listId, Guid contentId)
        {
            var list = GetListById(listId);
            using (var db = new MCMSContext())
             return 
                    db.Database.SqlQuery<ListItemHistoryViewModel>(@"
                                                    SELECT ListWorkFlow.Title as ListWorkFlowTitle,[" + list.TableName + @"History].Title as ListItemTitle,[User].Title as UserName
                                                            ,TaskHistory.CreateDate,TaskHistory.ActionType,TaskHistory.BundleGuid
                                                    FROM TaskHistory 
                                                    INNER JOIN [" + list.TableName + @"History] On TaskHistory.BundleGuid=[" + list.TableName + @"History].BundleGuid
                                                    INNER JOIN Task On TaskHistory.TaskId=Task.Id
                                                    INNER JOIN [User] On TaskHistory.CreateBy=[User].ContentId
                                                    INNER JOIN ListWorkFlow On ListWorkFlow.Id=TaskHistory.WfId
                                                    Where Task.ContentId=@p0
                                                    ORDER BY TaskHistory.CreateDate 
                                                ",contentId).ToList();
        
        }

        /// <summary>
        /// Returns one column of one History row as bytes, used for database-stored files. The
        /// column id must belong to the list, otherwise First throws. A missing row returns null,
        /// and a NULL column fails the byte[] cast.
        /// </summary>
        public static byte[] GetListItemFile(int listId,int listItemVersionId, int listItemColumnId)
        {
            byte[] data = null;
            var list = GetListById(listId);
            var listItemColumn = GetListColumnsByListId(listId).First(l => l.Id == listItemColumnId);

            using (var context = new MCMSContext())
            {
                var connection = ((SqlConnection)context.Database.Connection);


                var command = new SqlCommand("", connection);

                command.CommandText = @"
SELECT [" + listItemColumn.FieldName + @"]
FROM [" + list.TableName + @"History] 
Where Id=@p0
                        ";

                command.Parameters.AddWithValue("p0", listItemVersionId);


                connection.Open();

                var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    data = (byte[])reader[0];

                }
                reader.Close();
                connection.Close();
                return data;
            }

        }

        /// <summary>
        /// The newest History row for the content and language, keyed by column name. NULL columns
        /// stay null here. An empty collection means the language has no row yet.
        /// </summary>
        public static NameValueCollection GetListItemByListIdContentIdSitelanguageId(int listId, Guid contentId,Guid siteLanguageId)
        {
            using (var context = new MCMSContext())
            {
                var returnValues = new NameValueCollection();

                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var connection = ((SqlConnection)context.Database.Connection);


                var command = new SqlCommand("", connection)
                {
                    CommandText =
                        @"SELECT TOP 1 * FROM  [" + list.TableName + @"History] WHERE ContentId=@contentId And SiteLanguageId=@siteLanguageId Order By Id DESC"
                };

                command.Parameters.AddWithValue("contentId", contentId);
                command.Parameters.AddWithValue("siteLanguageId", siteLanguageId);


                connection.Open();

                var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        returnValues.Add(reader.GetName(i), reader[i] == DBNull.Value ? null : reader[i].ToString());
                    }
                }
                connection.Close();


                return returnValues;
            }
        }

        /// <summary>
        /// The row for the content and language inside one bundle; the guid is passed as a string
        /// parameter.
        /// </summary>
        public static NameValueCollection GetListItemByListIdContentIdSitelanguageIdBundleGuid(int listId, Guid contentId, Guid siteLanguageId,string bundleGuid)
        {
            using (var context = new MCMSContext())
            {
                var returnValues = new NameValueCollection();

                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var connection = ((SqlConnection)context.Database.Connection);


                var command = new SqlCommand("", connection)
                {
                    CommandText =
                        @"SELECT TOP 1 * FROM  [" + list.TableName + @"History] WHERE ContentId=@contentId And SiteLanguageId=@siteLanguageId And BundleGuid=@BundleGuid"
                };

                command.Parameters.AddWithValue("contentId", contentId);
                command.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                command.Parameters.AddWithValue("BundleGuid", bundleGuid);


                connection.Open();

                var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        returnValues.Add(reader.GetName(i), reader[i] == DBNull.Value ? null : reader[i].ToString());
                    }
                }
                connection.Close();


                return returnValues;
            }
        }

        /// <summary>
        /// The newest History row of the content in any language as a DataTable; InsertListItem
        /// reads only its Id.
        /// </summary>
        public static DataTable GetLastListItemVersionByListIdContentId(int listId, Guid contentId)
        {
            using (var context = new MCMSContext())
            {
                var list = GetListById(listId);
                var connection = ((SqlConnection)context.Database.Connection);


                var command = new SqlCommand("", connection)
                {
                    CommandText = @"
                    Select TOP 1 * from [" + list.TableName+@"History]
                    Where ContentId=@ContentId Order By Id DESC
                    "
                };
                command.Parameters.AddWithValue("ContentId", contentId);
                var sqlDA = new SqlDataAdapter(command);
                connection.Open();
                DataTable result = new DataTable();

                sqlDA.Fill(result);
                connection.Close();
                return result;
            }
        }



        /// <summary>
        /// Lists the languages present in the content's newest bundle, then merges in every active
        /// site language. Present rows get the language slug, or "Kök" when the slug is empty.
        /// Active languages missing from the bundle are appended with a null ContentId. Rows for
        /// languages that are no longer active stay in the list without a slug.
        /// </summary>
        public static List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListIdContentId(int listId,Guid contentId)
        {
            var list = GetListById(listId);
            using (var context = new MCMSContext())
            {
                var tempResult= context.Database.SqlQuery<ListVersionSiteLanguageViewModel>(@"
                                                SELECT ContentId,SiteLanguageId as SiteLanguageContentId,Title,[" + list.TableName + @"History].BundleGuid 
                                                FROM [" + list.TableName + @"History] 
										                                INNER JOIN 
										                                (
										                                SELECT TOP 1 BundleGuid
										                                FROM [" + list.TableName + @"History] 
										                                WHERE ContentId=@p0
										                                ORDER By Id DESC
										                                ) t on t.BundleGuid=[" + list.TableName + @"History] .BundleGuid
                                                ", contentId).ToList();

                // Matching is on SiteLanguage ContentId, the value stored in each History row's
                // SiteLanguageId column.
                foreach (var siteLanguageViewModel in SiteManager.GetActiveSiteLanguages())
                {
                    if (tempResult.Any(l => l.SiteLanguageContentId == siteLanguageViewModel.ContentId))
                    {
                        var versionSiteLanguage =
                            tempResult.First(l => l.SiteLanguageContentId == siteLanguageViewModel.ContentId);
                        versionSiteLanguage.SiteLanguageSlug = string.IsNullOrEmpty(siteLanguageViewModel.Slug) ? "Kök" : siteLanguageViewModel.Slug;
                        versionSiteLanguage.Name = "";
                    }
                    else
                    {
                        tempResult.Add(new ListVersionSiteLanguageViewModel
                        {
                            SiteLanguageContentId = siteLanguageViewModel.ContentId,
                            ContentId = null,
                            SiteLanguageSlug = siteLanguageViewModel.Slug,
                            Name ="",
                        });
                    }
                }

                return tempResult;
            }
        }

        /// <summary>
        /// Like GetListVersionSiteLanguagesByListIdContentId, but for a given bundle; missing
        /// active languages are not appended.
        /// </summary>
        public static List<ListVersionSiteLanguageViewModel> GetListHistorySiteLanguagesByListIdBundleGuid(int listId, string bundleGuid)
        {
            var list = GetListById(listId);
            using (var context = new MCMSContext())
            {
                var tempResult = context.Database.SqlQuery<ListVersionSiteLanguageViewModel>(@"
                                                SELECT ContentId,SiteLanguageId as SiteLanguageContentId 
                                                FROM [" + list.TableName + @"History] 
										                                Where BundleGuid=@p0
                                                
                                                ", bundleGuid).ToList();

                foreach (var siteLanguageViewModel in SiteManager.GetActiveSiteLanguages())
                {
                    if (tempResult.Any(l => l.SiteLanguageContentId == siteLanguageViewModel.ContentId))
                    {
                        var versionSiteLanguage =
                            tempResult.First(l => l.SiteLanguageContentId == siteLanguageViewModel.ContentId);
                        versionSiteLanguage.SiteLanguageSlug = string.IsNullOrEmpty(siteLanguageViewModel.Slug) ? "Kök" : siteLanguageViewModel.Slug;
                        versionSiteLanguage.SiteLanguageContentId = siteLanguageViewModel.ContentId;
                        versionSiteLanguage.Name = "";
                    }
                    
                }

                return tempResult;
            }
        }

        /// <summary>
        /// One empty entry per active site language, for an item that has no content yet.
        /// </summary>
        public static List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListId(int listId)
        {
            using (var bso=new SiteLanguageBSO())
            {
               return bso.GetAllActive().ToList().Select(s => new ListVersionSiteLanguageViewModel
               {
                   SiteLanguageContentId = s.ContentId,
                   ContentId = null,
                   Name = "",
                   SiteLanguageSlug = s.Slug,
                   Title = null,
                   BundleGuid = null
               }).ToList();
            }
        }

        


        #endregion

        #region Delete  &  UnPublish
        /// <summary>
        /// Removes one language from the item as a new bundle. The newest bundle is copied, the
        /// task is pointed at the copy and a DeleteLang entry is logged. Then that language's row
        /// is deleted from the copy only, so older bundles still hold it. Requires Editing status,
        /// and LiveBundleGuid is not changed here.
        /// </summary>
        public static UpdateResult DeleteListItemSiteLanguage(int listId, Guid contentId, Guid siteLanguageId,Guid userId)
        {
            UpdateResult result = new UpdateResult
            {
                ResultType = ResultType.Fail
            };

            //Task Control
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);

            if (taskStatus == null || taskStatus != ListItemTaskStatus.Editing)
            {
                result.Alerts.Add(new Alert("Üzerinize almadığınız bir kaydı silemezsiniz.", NotificationType.Error));
                return result;
            }
            //Task Control

            try
            {


                var content = GetContentById(contentId);

                var liveTaskId = content.TaskId;
                var task = TaskManager.GetTaskById(liveTaskId.Value);


                Guid bundleGuid = Guid.NewGuid();

                // The copy comes first so the DELETE below works on the new bundle and never on an
                // older one.
                TakeVersionCopy(listId, contentId, bundleGuid);

                task.BundleGuid = bundleGuid;
                TaskManager.UpdateFromViewModel(task);

                task = TaskManager.GetTaskById(task.Id);
                using (var taskHistoryBso = new TaskHistoryBSO())
                {
                    taskHistoryBso.InsertTaskHistoryFromTask(task, (int) TaskActionType.DeleteLang);
                }



                using (var context = new MCMSContext())
                {
                    var list = GetListById(listId);
                    var listColumns = GetListColumnsByListId(listId);


                    var connection = ((SqlConnection)context.Database.Connection);



                    var command = new SqlCommand("", connection);

                    var sqlCommand = new StringBuilder();

                    command.CommandText = "DELETE FROM  [" + list.TableName + "History]  ";


                    if (result.Alerts.Any())
                        return result;

                    // The row count is 0 when the language had no row in the copied bundle; the
                    // method still reports Success.
                    command.CommandText = command.CommandText + sqlCommand + " WHERE ContentId=@contentId AND SiteLanguageId=@siteLanguageId AND BundleGuid=@bundleGuid SELECT @@ROWCOUNT";
                    command.Parameters.AddWithValue("contentId", contentId);
                    command.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                    command.Parameters.AddWithValue("bundleGuid", task.BundleGuid);

                    try
                    {



                        connection.Open();
                        var affectedRows = command.ExecuteScalar();


                        result.AffectedRows = (int)affectedRows;


                        result.ResultType = ResultType.Success;

                    }
                    catch (Exception e)
                    {
                        result.Alerts.Add(new Alert()
                        {
                            Message = e.Message,
                            NotificationType = NotificationType.Error
                        });
                        if (e.InnerException != null)
                        {
                            result.Alerts.Add(new Alert()
                            {
                                Message = e.InnerException.Message,
                                NotificationType = NotificationType.Error
                            });
                        }

                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                result.Alerts.Add(new Alert()
                {
                    Message = e.Message,
                    NotificationType = NotificationType.Error
                });
                if (e.InnerException != null)
                {
                    result.Alerts.Add(new Alert()
                    {
                        Message = e.InnerException.Message,
                        NotificationType = NotificationType.Error
                    });
                }
            }

            return result;
        }




        /// <summary>
        /// Starts a Delete or UnPublish workflow for an item with no open task; the user's status
        /// must be TakeOver. A new task is created, the item's bundle is copied for it and the
        /// content is linked to it. If the task's step is the last one, the live rows are removed
        /// at once and the task is finished. Otherwise the task moves to the next step to wait for
        /// approval.
        /// </summary>
        private static UpdateResult DeleteOrUnpublishListItem(int listId, Guid contentId, Guid userId, TaskType taskType)
        {
            UpdateResult result = new UpdateResult
            {
                ResultType = ResultType.Fail
            };

            //Task Control
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);

            if (taskStatus == null || taskStatus != ListItemTaskStatus.TakeOver)
            {
                result.Alerts.Add(new Alert(
                    "İş akışında gerekli aşamada değilsiniz. Şu anda bu içerik üzerinde işlem yapmanız mümkün olmayacak.",
                    NotificationType.Error));
                return result;
            }
            //Task Control


            var content = GetContentById(contentId);
            // Content already tied to a task is refused: with a message about another purpose when
            // the task type differs, or with a request to take over and approve when it is the
            // same type.
            if (content.TaskId != null)
            {
                if (TaskManager.GetTaskById(content.TaskId.Value).TaskType != ((int) taskType))
                {
                    result.Alerts.Add(new Alert("Başka bir amaçla başlatılan workflow içinde yayından kaldırma işlemi yapamazsınız", NotificationType.Error));
                    return result;
                }
                result.Alerts.Add(new Alert("Kaydı üzerinize alıp onaylayarak yayından kaldırmalısınız.", NotificationType.Error));
                return result;

            }



            



            Guid bundleGuid = Guid.NewGuid();
            // The new task carries the bundle guid used by the copy below.
            var task = TaskManager.NewTask(listId, bundleGuid, userId, taskType, contentId);

            if (task == null)
            {
                result.Alerts.Add(new Alert("Yeni task yaratılamadı.", NotificationType.Error));
                return result;

            }

            using(var taskHistoryBso=new TaskHistoryBSO())
            {
                taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.Create);
                taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.TakeOver);
            }

            
            content.TaskId = task.Id;
            // content is replaced by the freshly read row, so the fields set below apply to the
            // stored state.
            content=UpdateContent(content);



            TakeVersionCopy(listId, contentId, bundleGuid);

            using (var listWorkFlowBso = new ListWorkflowBSO())
            using (var taskBso = new TaskBSO())
            {
               
                try
                {
                    // The next step is found as in ApproveListItem, from the task's own current
                    // step.
                    var currentListWorkFlow = listWorkFlowBso.GetListWorkflowById(task.WfId);
                    var nextWorkFlow = (listWorkFlowBso.GetList(lw => lw.ListId == listId && lw.Order > currentListWorkFlow.Order).OrderBy(lw => lw.Order)).FirstOrDefault();
                    if (nextWorkFlow == null)
                    {

                        // Last step: the live rows are removed and the content is unlinked from
                        // the task and marked not live; only Delete also sets IsDeleted.
                        DeleteListItemFromLive(listId, contentId);
                            content.TaskId = null;
                        content.IsLive = false;
                            if (taskType==TaskType.Delete)
                                content.IsDeleted = true;

                      
                       
                        var contentEntity = new Content();
                        contentEntity.InjectFrom(content);
                        using (var contentBso = new ContentBSO())
                        {
                            contentBso.Update(contentEntity);

                        }

                        using (var taskHistoryBso = new TaskHistoryBSO())
                        {
                            // Both Approved and AutoFinished are logged, because the request
                            // itself counts as the approval when no later step exists.
                            taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.Approved);
                            taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.AutoFinished);
                        }

                        task.IsTerminated = true;
                        var taskEntity = new MCMS.Common.Models.DbModels.Task();
                        taskEntity.InjectFrom(task);
                        taskBso.Update(taskEntity);
                        
                    }
                    else
                    {
                        using (var taskHistoryBso = new TaskHistoryBSO())
                        {
                            taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.Approved);
                        }

                        // Otherwise the task waits at the next step, unassigned and without a
                        // bundle; the live rows stay until that approval.
                        task.WfId = nextWorkFlow.Id;
                        task.BundleGuid = null;
                        task.AssignedTo = null;
                        task.AssignedDate = null;


                        var taskEntity = new MCMS.Common.Models.DbModels.Task();
                        taskEntity.InjectFrom(task);
                        taskBso.Update(taskEntity);
                    }

                    // Success here means the workflow moved or finished; it does not say whether
                    // live rows were removed.
                    result.ResultType = ResultType.Success;
                    return result;
                }
                catch (Exception e)
                {
                    result.ResultType = ResultType.Fail;
                    result.Alerts.Add(new Alert(e.Message, NotificationType.Error));
                    return result;

                }
            }
        }

        /// <summary>
        /// Resolves the list by TableName and starts the delete workflow. Removal happens at once
        /// only when the task's step is the last one.
        /// </summary>
        public static UpdateResult DeleteAndApproveListItem(string listName, Guid contentId, Guid userId)
        {
            UpdateResult result = new UpdateResult
            {
                ResultType = ResultType.Fail
            };
            var list = GetListByListName(listName);
            if (list == null)
            {
                result.Alerts.Add(new Alert("Liste Bulunamadı", NotificationType.Error));
                return result;
            }

           
            
            result = DeleteListItem(list.Id, contentId, userId);
            
            
           
            return result;
        }
        /// <summary>
        /// Delete task type: on completion the content is also marked deleted.
        /// </summary>
        public static UpdateResult DeleteListItem(int listId, Guid contentId, Guid userId)
        {
            return DeleteOrUnpublishListItem(listId, contentId, userId, TaskType.Delete);
        }

        /// <summary>
        /// UnPublish task type: the live rows are removed but the content is not marked deleted.
        /// </summary>
        public static UpdateResult UnPublishListItem(int listId, Guid contentId, Guid userId)
        {
            return DeleteOrUnpublishListItem(listId, contentId, userId, TaskType.UnPublish);
        }
       




        #endregion

        #region Reject

        /// <summary>
        /// Sends the item back one workflow step. The task gets a new bundle filled by
        /// TakeOldVersionCopy from a bundle recorded in its history, and a Reject entry is logged.
        /// With no earlier step the task is terminated and the content unlinked; otherwise the task
        /// moves to the earlier step. Either way it is left unassigned. Requires Editing status.
        /// </summary>
        public static UpdateResult RejectListItem(int listId, Guid contentId, Guid userId)
        {
            UpdateResult result = new UpdateResult
            {
                ResultType = ResultType.Fail
            };


            try
            {

                //Task Control
                var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);

                if (taskStatus == null || taskStatus != ListItemTaskStatus.Editing)
                {
                    result.Alerts.Add(new Alert("İş akışında gerekli aşamada değilsiniz. Şu anda bu içerik üzerinde işlem yapmanız mümkün olmayacak.", NotificationType.Error));
                   
                   
                    return result;
                }
                //Task Control


                //New Task Control
                var content = GetContentById(contentId);

                // Content without a task makes TaskId.Value throw, which the catch turns into an
                // alert.
                var liveTaskId = content.TaskId;
                var task = TaskManager.GetTaskById(liveTaskId.Value);


                Guid bundleGuid = Guid.NewGuid();

                task.BundleGuid = bundleGuid;
                TaskManager.UpdateFromViewModel(task);
                task = TaskManager.GetTaskById(task.Id);

                // The source is the bundle recorded in task history for this step, not the newest
                // bundle, so the content is rolled back to that saved state.
                TakeOldVersionCopy(listId, contentId, bundleGuid);

                
                var currentWorkFlow = GetListWorkflowById(task.WfId);
                // The earlier step is found by the current step's RoleId. If several steps share a
                // role, the first matching step with a predecessor decides.
                var prevWorkFlow = GetPrevWorkflow(listId, currentWorkFlow.RoleId);

                using (var taskHistoryBso = new TaskHistoryBSO())
                {
                    taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.Reject);

                }

                
                    
                    // null means the current role sits at the first step or is not in the list's
                    // workflow.
                    if (prevWorkFlow == null)
                    {
                        task.IsTerminated = true;
                        // Saved as terminated and reloaded so the AutoFinished entry records that
                        // state.
                        TaskManager.UpdateFromViewModel(task);

                        task = TaskManager.GetTaskById(task.Id);
                    using (var taskHistoryBso = new TaskHistoryBSO())
                    {
                        taskHistoryBso.InsertTaskHistoryFromTask(task, (int)TaskActionType.AutoFinished);
                        
                    }

                    // Unlinking frees the content for a new workflow.
                    content.TaskId = null;
                        
                    using (var contentBso = new ContentBSO())
                    {
                        var contentEntity = new Content();
                        contentEntity.InjectFrom(content);
                        contentBso.Update(contentEntity);

                    }
                }
                    else
                    {
                        // Only the step changes here; the new bundle stays on the task.
                        task.WfId = prevWorkFlow.Id;
                    }
               
                // Both branches end unassigned and are saved here; the terminated branch is saved
                // a second time.
                task.AssignedTo = null;
                using (var taskBso = new TaskBSO())
                {
                    var taskEntity = new MCMS.Common.Models.DbModels.Task();
                    taskEntity.InjectFrom(task);
                    taskBso.Update(taskEntity);

                }
                result.ResultType = ResultType.Success;
                return result;
            }
            catch (Exception e)
            {
                // Only the message is kept; the inner exception is not reported.
                result.Alerts.Add(new Alert(e.Message, NotificationType.Error));
                return result;

            }
        }
        /// <summary>
        /// Like TakeVersionCopy, but the source is the BundleGuid of the newest TaskHistory entry
        /// for the content's task and current step with ActionType 2. If there is no such entry
        /// nothing is copied, and guid has no rows.
        /// </summary>
        public static void TakeOldVersionCopy(int listId, Guid contentId, Guid guid)
        {

            try
            {

                
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);

                // The content must have a task; its Id and WfId pick the history entry.
                var liveTask = TaskManager.GetTaskById(GetContentById(contentId).TaskId.Value);



                using (var context = new MCMSContext())
                {
                    var connection = ((SqlConnection)context.Database.Connection);
                    try
                    {
                        connection.Open();


                        var selectCommand = new SqlCommand()
                        {
                            Connection = connection,
                            CommandText = @"
                        SELECT TOP 1
                              [BundleGuid]
                          FROM [dbo].[TaskHistory]
                          Where TaskId=@TaskId AND WfId=@WfId And ActionType=2 ORDER BY Id DESC
                        "
                        };
                        selectCommand.Parameters.AddWithValue("TaskId", liveTask.Id);
                        selectCommand.Parameters.AddWithValue("WfId", liveTask.WfId);
                        var oldBundleGuidResult = selectCommand.ExecuteScalar();


                        if (oldBundleGuidResult != null)
                        {
                            string[] columnNames =
                                listColumns.Where(c => c.FieldName != "Id").Select(c => c.FieldName).ToArray();
                            string columns = string.Join(",", columnNames);

                            SqlCommand command = new SqlCommand();
                            command.Connection = connection;

                            // Copies every row of the recorded bundle under the new guid with new
                            // Ids, so the restored state becomes the newest bundle.
                            command.CommandText = @"INSERT INTO [" + list.TableName + "History] (" + columns + ",BundleGuid) SELECT " + columns + ", @BundleGuid From [" +
                                                  list.TableName + "History] WHERE BundleGuid=@OldBundleGuid";


                            command.Parameters.AddWithValue("BundleGuid", guid);
                            command.Parameters.AddWithValue("OldBundleGuid", oldBundleGuidResult);
                            command.ExecuteNonQuery();

                        }
                    }
                    finally
                    {
                        connection.Close();
                    }
               
                }
            }
            finally
            {
            
            
            }
        }


        #endregion

        #endregion

        #region ListPermission
        public static List<ListPermissionViewModel> GetAllPermissions()
        {
            using (var bso=new ListPermissionBSO())
            {
                // Loads every permission row and maps each to a view model.
                return bso.GetAll().ToList().Select(x => new ListPermissionViewModel().InjectFrom(x)).Cast<ListPermissionViewModel>().ToList();
            }
        }


        public static List<ListPermissionViewModel> GetListPermissionByListId(int listId)
        {
            using (var bso = new ListPermissionBSO())
            {
                return bso.GetListPermissionViewModels(listId);
            }
        }

        /// <summary>
        /// Returns null when no permission has this id.
        /// </summary>
        public static ListPermissionViewModel GetListPermissionById(int id)
        {
            using (var bso = new ListPermissionBSO())
            {
                var listPermission = bso.Find(x => x.Id == id);

                if (listPermission == null)
                    return null;

                var listPermissionViewModel = new ListPermissionViewModel();

                listPermissionViewModel.InjectFrom(listPermission);

                return listPermissionViewModel;
            }
        }

        /// <summary>
        /// Returns the input with the generated Id when Insert reports more than 0 rows, otherwise
        /// null.
        /// </summary>
        public static ListPermissionViewModel InsertListPermission(ListPermissionViewModel permission)
        {
            using (var bso = new ListPermissionBSO())
            {
                var listPermission = new ListPermission();

                listPermission.InjectFrom(permission);

                if (bso.Insert(listPermission) > 0)
                {
                    permission.Id = listPermission.Id;

                    return permission;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the input when Update reports more than 0 rows, otherwise null.
        /// </summary>
        public static ListPermissionViewModel UpdateListPermission(ListPermissionViewModel permission)
        {
            using (var bso = new ListPermissionBSO())
            {
                var listPermission = new ListPermission();

                listPermission.InjectFrom(permission);

                if (bso.Update(listPermission) > 0)
                {
                    return permission;
                }

                return null;
            }

        }

        /// <summary>
        /// Returns 1 when Delete completes and 0 when it throws; the exception itself is discarded.
        /// </summary>
        public static int DeleteListPermission(int id)
        {

            using (var bso = new ListPermissionBSO())
            {
                try
                {
                    bso.Delete(i => i.Id == id);
                    return 1;

                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns 0 whenever Delete completes; an exception from Delete reaches the caller.
        /// </summary>
        public static int DeleteListPermissionModel(ListPermissionViewModel model)
        {
            using (var bso = new ListPermissionBSO())
            {
                var listPermission = new ListPermission();

                listPermission.InjectFrom(model);

                bso.Delete(listPermission);

                return 0;
            }
        }
        #endregion

        #region ListWorkflowBSO
        /// <summary>
        /// Delegates to the BSO for one workflow step view model.
        /// </summary>
        public static ListWorkflowViewModel GetListWorkflowById(int id)
        {
            using (var bso = new ListWorkflowBSO())
            {
                return bso.GetListWorkflowById(id);
            }
        }
        public static List<ListWorkflowViewModel> GetListWorkflowsByListId(int ListId)
        {
            using (var bso = new ListWorkflowBSO())
            {
                return bso.GetListWorkflowViewModels(ListId);
            }
        }
        /// <summary>
        /// Re-reads the stored step by its new Id when Insert reports more than 0 rows, otherwise
        /// returns null.
        /// </summary>
        public static ListWorkflowViewModel InsertListWorkflow(ListWorkflowViewModel listWorkflow)
        {
            using (var bso = new ListWorkflowBSO())
            {
                var listWorkflowEntity = new ListWorkflow();

                listWorkflowEntity.InjectFrom(listWorkflow);

                if (bso.Insert(listWorkflowEntity) > 0)
                {
                    return GetListWorkflowById(listWorkflowEntity.Id);
                }

                return null;
            }
        }
        /// <summary>
        /// Re-reads the step after an update that reports more than 0 rows, otherwise returns null.
        /// </summary>
        public static ListWorkflowViewModel UpdateListWorkflow(ListWorkflowViewModel listWorkflow)
        {
            using (var bso = new ListWorkflowBSO())
            {
                var listWorkflowEntity = new ListWorkflow();

                listWorkflowEntity.InjectFrom(listWorkflow);

                if (bso.Update(listWorkflowEntity) > 0)
                {
                    return GetListWorkflowById(listWorkflowEntity.Id);
                }

                return null;
            }

        }

        /// <summary>
        /// Returns 1 on success and 0 when Delete throws, as for permissions.
        /// </summary>
        public static int DeleteListWorkflow(int id)
        {

            using (var bso = new ListWorkflowBSO())
            {
                try
                {
                    bso.Delete(i => i.Id == id);
                    return 1;

                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns the RoleId of the step that follows the first step held by roleid, in Order.
        /// With roles ordered [A, B, C], B gives C, while C, a missing role or any exception gives
        /// Guid.Empty.
        /// </summary>
        public static Guid GetNextWorkflow(int listId, Guid roleid)
        {
            using (var bso = new ListWorkflowBSO())
            {
                try
                {
                    Guid nextWorkflowRoleid = Guid.Empty;
                    int listWorkflowCounter = 0;


                   
                    var listWorkflows = (bso.GetList(lw => lw.ListId == listId).OrderBy(lw => lw.Order)).ToList();
                    foreach (var listWorkflow in listWorkflows)
                    {

                        if (listWorkflow.RoleId == roleid)
                        {
                            // The role's step is the last one, so there is no next role and
                            // Guid.Empty is returned.
                            if ((listWorkflowCounter + 1) >= listWorkflows.Count)
                            {
                                break;
                            }
                            else
                            {
                                nextWorkflowRoleid = listWorkflows[listWorkflowCounter + 1].RoleId;
                                break;

                            }
                        }
                        listWorkflowCounter++;
                    }

                    return nextWorkflowRoleid;



                }
                catch (Exception)
                {
                    return Guid.Empty;
                }
            }
        }
        /// <summary>
        /// Returns a copy of the step just before the first step held by roleid that has a
        /// predecessor. With roles [A, B, C], B gives the A step, while A, a missing role or an
        /// exception gives null.
        /// </summary>
        public static ListWorkflowViewModel GetPrevWorkflow(int listId, Guid roleid)
        {
            using (var bso = new ListWorkflowBSO())
            {
                try
                {

                    int listWorkflowCounter = 0;

                    var listWorkflows = (bso.GetList(lw => lw.ListId == listId).OrderBy(lw => lw.Order)).ToList();
                    foreach (var listWorkflow in listWorkflows)
                    {

                        // A match at position 0 is skipped because it has no predecessor; a later
                        // step with the same role can still match.
                        if (listWorkflow.RoleId == roleid && (listWorkflowCounter - 1) >= 0)
                        {

                            var previousWorkflow = new ListWorkflowViewModel();


                            previousWorkflow.InjectFrom(listWorkflows[listWorkflowCounter - 1]);
                            return previousWorkflow;
                        }
                        listWorkflowCounter++;
                    }





                    return null;



                }
                catch (Exception)
                {
                    return null;
                }
            }
        }



        /// <summary>
        /// The step with the lowest Order, or null when the list has none or the query throws.
        /// </summary>
        public static ListWorkflow GetFirstWorkflow(int listId)
        {
            using (var bso = new ListWorkflowBSO())
            {
                try
                {

                    return (bso.GetList(lw => lw.ListId == listId).OrderBy(lw => lw.Order)).FirstOrDefault();


                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        #endregion

        #region ListForeignKeyValueBSO

        /// <summary>
        /// Maps the BSO's key and value pairs for the named list and language into view models.
        /// </summary>
        public static List<ListForeignKeyValueViewModel> GetForeignKeyValuesByListName(string listName,string defaultLanguage)
        {
            using (var bso = new ListBSO())
            {
                return bso.GetForeignKeyValuessByListName(listName, defaultLanguage).Select(x => new ListForeignKeyValueViewModel().InjectFrom(x)).Cast<ListForeignKeyValueViewModel>()
                    .ToList();
            }
        }

        #endregion

        #region ContentBSO
        /// <summary>
        /// Re-reads the stored content by the Id set during Insert, so the caller gets the saved
        /// row; null when Insert reports 0 rows.
        /// </summary>
        public static ContentViewModel InsertContent(ContentViewModel contentViewModel)
        {
            using (var bso = new ContentBSO())
            {
                var content = new Content();

                content.InjectFrom(contentViewModel);


                if (bso.Insert(content) > 0)
                {
                    return GetContentById(content.Id);
                }

                return null;
            }
        }
        /// <summary>
        /// Returns whatever the BSO finds; callers above use TaskId without checking the result for
        /// null.
        /// </summary>
        public static ContentViewModel GetContentById(Guid id)
        {
            using (var bso = new ContentBSO())
            {
                return bso.GetContentById(id);
            }
        }
        /// <summary>
        /// Returns the re-read content when Update reports more than 0 rows, otherwise null;
        /// DeleteOrUnpublishListItem keeps using this return value.
        /// </summary>
        public static ContentViewModel UpdateContent(ContentViewModel contentViewModel)
        {
            using (var bso = new ContentBSO())
            {

                var content = new Content();

                content.InjectFrom(contentViewModel);

                if (bso.Update(content) > 0)
                {
                    return GetContentById(content.Id);
                }

                return null;
            }
        }

        #endregion

        #region ListRelation

        /// <summary>
        /// Writes the generated Id back into the same view model and returns it; null when Insert
        /// reports 0 rows.
        /// </summary>
        public static ListRelationViewModel InsertListRelation(ListRelationViewModel listRelationViewModel)
        {
            using (var bso = new ListRelationBSO())
            {
                var listRelation = new ListRelation();

                listRelation.InjectFrom(listRelationViewModel);

                if (bso.Insert(listRelation) > 0)
                {
                    listRelationViewModel.Id = listRelation.Id;
                    return listRelationViewModel;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the input unchanged when Update reports more than 0 rows, otherwise null.
        /// </summary>
        public static ListRelationViewModel UpdateListRelation(ListRelationViewModel listRelationViewModel)
        {
            using (var bso = new ListRelationBSO())
            {
                var listRelation = new ListRelation();

                listRelation.InjectFrom(listRelationViewModel);

                if (bso.Update(listRelation) > 0)
                {
                    return listRelationViewModel;
                }

                return null;
            }

        }
           

        /// <summary>
        /// Returns 1 on success and 0 when Delete throws.
        /// </summary>
        public static int DeleteListRelation(int id)
        {

            using (var bso = new ListRelationBSO())
            {
                try
                {
                    bso.Delete(i => i.Id == id);
                    return 1;

                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static List<ListRelationViewModel> GetAllListRelation()
        {
            using (var bso = new ListRelationBSO())
            {
                return bso.GetAll().ToList().ToModel<ListRelation, ListRelationViewModel>();
            }
        }

        /// <summary>
        /// Fills in ListColumnName and RelatedListTableName with one column lookup and one list
        /// lookup per relation. The grid queries use both names to build their joins.
        /// </summary>
        public static List<ListRelationViewModel> GetListRelationByListId(int listId)
        {
            using (var bso = new ListRelationBSO())
            {
                var listRelationsList = bso.GetList(x => x.ListId == listId);

                var results = new List<ListRelationViewModel>();

                foreach (var listRelation in listRelationsList)
                {
                    var result = new ListRelationViewModel();
                    result.Id = listRelation.Id;
                    result.ListColumnId = listRelation.ListColumnId;
                    // The column's FieldName becomes the join column in the grid queries, e.g.
                    // [NewsHistory].[CreatedBy].
                    result.ListColumnName = GetListColumnById(listRelation.ListColumnId).FieldName;
                    result.ListId = listRelation.ListId;
                    result.RelatedListId = listRelation.RelatedListId;
                    // An unknown related list id gives an empty list view model here, so
                    // RelatedListTableName is null.
                    result.RelatedListTableName = GetListById(listRelation.RelatedListId).TableName;
                    results.Add(result);

                }



                return results;



            }

        }

        #endregion

    }
}
