/*
 * Carries out delete, update and insert requests, each described by a JSonObject, against one list
 * table through ListManager. Each method takes the first LeftJoin list as its target, resolves
 * "$name" values from conditionParamsAndValues, and uses the guest user when no user is given.
 * Delete and Update first select the matching rows with SqlGenerator and
 * DataSourceManager.ToDataTable, then change them one by one and return how many succeeded. Insert
 * adds one item and returns its ContentId and InsertId. Table and column names are restricted by
 * alphaNumeric, and any exception becomes an error alert with UnsuccessfulOperation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MCMS.Common;
using MCMS.Common.Exceptions;
using MCMS.Common.Extension;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;

namespace BLL.DataSourceManager
{
    public class ListWorkflowIntegration
    {
        /// <summary>
        /// Suffix that GetTableName appends only when isLiveSite is false; every call in this class
        /// passes true.
        /// </summary>
        private const string TableExtensionName = "History";
        /// <summary>
        /// Matches any character other than letters, digits, underscore, space and hyphen. IsMatch
        /// therefore means the name is invalid, and Replace strips those characters.
        /// </summary>
        private static readonly Regex alphaNumeric = new Regex("[^a-zA-Z0-9_ -]");

        public OperationResult Delete(JSonObject jSonObject, NameValueCollection conditionParamsAndValues)
        {
            var operationResult = new OperationResult(ResultCode.Successful);

            try
            {
                // The first LeftJoin list is the table to change; with none, the result is
                // InvalidParameter and no data is touched.
                var mainList = jSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.LeftJoin);

                if (mainList == null)
                {
                    operationResult.ResultCode = ResultCode.InvalidParameter;
                    return operationResult;
                }

                // For "News.Title" this yields "[News]"; an invalid name throws McmsException,
                // which the catch below reports.
                var tableNameForWhere = GetTableName(mainList.Name, true);

                // Selecting only ContentId under the request's own filters makes the deletion hit
                // exactly the rows those filters match.
                var selectQuery = new JSonObject();
                selectQuery.Columns.Add(new Column(tableNameForWhere + ".ContentId", "ContentId"));
                selectQuery.Filters.AddRange(jSonObject.Filters);
                selectQuery.Lists.Add(new List(tableNameForWhere));

                var builder = new SqlGenerator();
                var dtViewModelList = DataSourceManager.ToDataTable((SqlParam)builder.GetSql(selectQuery, conditionParamsAndValues).Entity)
                     .ToCollection<DataTableModel>();

                // User may be a "$param"; if it is missing or "null", the guest user is used. A
                // value that is not a GUID makes Guid.Parse throw, and the catch reports it.
                var userId = jSonObject.User.ToValue(conditionParamsAndValues);

                if (userId.IsNull())
                {
                    userId = SettingContext.Current.GuestUserId.ToString();
                }
                // ListManager is given the bare table name, so the brackets added by GetTableName
                // are removed again.
                tableNameForWhere = tableNameForWhere.Replace("[", "").Replace("]", "");

                var sayisi = 0;
                // Stops at the first failure. Rows deleted before it stay deleted, and Entity
                // counts only those: with 5 rows and the third failing, Entity is 2 and the code
                // is UnsuccessfulOperation.
                foreach (var dataRow in dtViewModelList)
                {
                    UpdateResult updateResult = ListManager.DeleteAndApproveListItem(
                       tableNameForWhere, dataRow.ContentId, Guid.Parse(userId));

                    if (updateResult.ResultType != ResultType.Successful)
                    {
                        operationResult.Alerts.AddRange(updateResult.Alerts);
                        operationResult.ResultCode = ResultCode.UnsuccessfulOperation;
                        break;
                    }

                    sayisi++;

                }


                operationResult.Entity = sayisi;

            }
            catch (Exception exc)
            {
                // On an exception Entity stays unset, even if some rows were already deleted.
                operationResult.Alerts.Add(new Alert(exc.FullExceptionMessage(), NotificationType.Error));
                operationResult.ResultCode = ResultCode.UnsuccessfulOperation;
            }

            return operationResult;
        }

        public OperationResult Update(JSonObject jSonObject, NameValueCollection conditionParamsAndValues)
        {
            var operationResult = new OperationResult(ResultCode.Successful);

            try
            {
                List mainList = jSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.LeftJoin);

                if (mainList == null)
                {
                    operationResult.ResultCode = ResultCode.InvalidParameter;
                    return operationResult;
                }

                string tableNameForWhere = GetTableName(mainList.Name, true);

                // A SiteLanguageId column in the request sets the language for all rows. It is
                // matched through GetColumnName, so "SiteLanguageId", "News.SiteLanguageId" and
                // "[News].[SiteLanguageId]" all count.
                Column siteLanguageColumn = jSonObject.Columns.FirstOrDefault(i => GetColumnName(i.Name) == "SiteLanguageId");

                var selectQuery = new JSonObject();
                selectQuery.Columns.Add(new Column(tableNameForWhere + ".ContentId", "ContentId"));
                // Title and SiteLanguageId are fetched so that values the request leaves out can
                // be filled per row below.
                selectQuery.Columns.Add(new Column(tableNameForWhere + ".Title", "Title"));
                selectQuery.Columns.Add(new Column(tableNameForWhere + ".SiteLanguageId", "SiteLanguageId"));
                selectQuery.Filters.AddRange(jSonObject.Filters);
                selectQuery.Lists.Add(new List(tableNameForWhere));

                var builder = new SqlGenerator();

                List<DataTableModel> dtViewModelList = DataSourceManager.ToDataTable((SqlParam)builder.GetSql(selectQuery, conditionParamsAndValues).Entity)
                       .ToCollection<DataTableModel>();


                // Guid.Empty here means "use each row's own language".
                var contentlanguage = Guid.Empty;

                if (siteLanguageColumn != null && siteLanguageColumn.Value.ToValue(conditionParamsAndValues).IsNotNull())
                {
                    contentlanguage = Guid.Parse(siteLanguageColumn.Value.ToValue(conditionParamsAndValues));
                }

                string userId = jSonObject.User.ToValue(conditionParamsAndValues);

                if (userId.IsNull())
                {
                    userId = SettingContext.Current.GuestUserId.ToString();
                }

                // Each file name is appended to the caller's Columns list with a null value; the
                // file list itself is also passed to ListManager.
                if (jSonObject.Files != null)
                {
                    foreach (var file in jSonObject.Files)
                    {
                        var fileName = file.ToString();
                        jSonObject.Columns.Add(new Column(fileName, null));
                    }
                }

                var columnValues = new NameValueCollection();

                foreach (Column column in jSonObject.Columns)
                {
                    string clmName = GetColumnName(column.Name);

                    // These two are not written as column values: the language is passed as its
                    // own argument, and the rows are already chosen by ContentId.
                    if (clmName == "SiteLanguageId" || clmName == "ContentId")
                    {
                        continue;
                    }

                    string value = column.Value.ToValue(conditionParamsAndValues);

                    // Values that resolve to null, from a missing parameter or the text "null",
                    // are left out, so those columns are not sent to the update.
                    if (value != null)
                    {
                        columnValues.Add(clmName, value);
                    }
                }

                // With isCreate false, only UpdateDate and UpdatedBy are added, and only when the
                // request did not set them.
                columnValues = UpdateCollection(columnValues, Guid.Parse(userId), false);
                tableNameForWhere = tableNameForWhere.Replace("[", "").Replace("]", "");

                // Checked again after the brackets are stripped, before the name reaches
                // ListManager.
                if (alphaNumeric.IsMatch(tableNameForWhere))
                {
                    throw new McmsException("Liste adında geçersiz karakterler mevcut");
                }

                int sayisi = 0;
                foreach (var dataRow in dtViewModelList)
                {
                    var rowLanguage = contentlanguage;
                    // A fresh copy per row keeps one row's Title default from carrying over to the
                    // next row.
                    var rowValues = new NameValueCollection(columnValues);
                    if (rowLanguage == Guid.Empty)
                    {
                        rowLanguage = dataRow.SiteLanguageId;
                    }

                    // The update always carries a Title: the row's current one unless the request
                    // sets it. For example, "$Title" with no Title parameter keeps each row's
                    // existing title.
                    if (rowValues["Title"] == null)
                    {
                        rowValues["Title"] = dataRow.Title;
                    }

                    UpdateResult updateResult = ListManager.UpdateAndApproveListItem(
                        tableNameForWhere, dataRow.ContentId,
                        rowLanguage, rowValues, Guid.Parse(userId),
                        jSonObject.Files);

                    // Unlike Delete, a failure does not stop the loop. Alerts accumulate and
                    // Entity counts successes: with 5 rows and 2 failing, Entity is 3 and the code
                    // is UnsuccessfulOperation.
                    if (updateResult.ResultType != ResultType.Successful)
                    {
                        operationResult.Alerts.AddRange(updateResult.Alerts);
                        operationResult.ResultCode = ResultCode.UnsuccessfulOperation;
                    }
                    else
                    {
                        sayisi++;
                    }
                }


                operationResult.Entity = sayisi;
            }
            catch (Exception exc)
            {
                operationResult.Alerts.Add(new Alert(exc.FullExceptionMessage(), NotificationType.Error));
                operationResult.ResultCode = ResultCode.UnsuccessfulOperation;
            }

            return operationResult;
        }

        public OperationResult Insert(JSonObject jSonObject, NameValueCollection conditionParamsAndValues)
        {

            // Starts as InvalidParameter and becomes Successful only when ListManager reports a
            // successful insert.
            var operationResult = new OperationResult(ResultCode.InvalidParameter);

            try
            {
                List mainList = jSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.LeftJoin);

                if (mainList == null)
                {
                    operationResult.ResultCode = ResultCode.InvalidParameter;
                    return operationResult;
                }

                string tableNameForWhere = GetTableName(mainList.Name, true);

                var siteLanguageIdColumn = jSonObject.Columns.FirstOrDefault(i => GetColumnName(i.Name) == "SiteLanguageId");

                Column replacementIdColumn = jSonObject.Columns.FirstOrDefault(i => GetColumnName(i.Name) == "ContentId");

                var contentLanguage = Guid.Empty;

                // With no SiteLanguageId column, the default site language is used. A column whose
                // value resolves to null leaves Guid.Empty, and that is what is passed on.
                if (siteLanguageIdColumn == null)
                {
                    contentLanguage = SettingContext.Current.DefaultSiteLanguageId;
                }
                else if (siteLanguageIdColumn.Value.ToValue(conditionParamsAndValues).IsNotNull())
                {
                    contentLanguage = Guid.Parse(siteLanguageIdColumn.Value.ToValue(conditionParamsAndValues));
                }

                var userId = jSonObject.User.ToValue(conditionParamsAndValues);

                if (userId.IsNull())
                {
                    userId = SettingContext.Current.GuestUserId.ToString();
                }

                Guid? replacementId = null;
                // A ContentId value in the request is passed to AddAndApproveListItem as
                // replacementId; when it is absent or resolves to null, null is passed.
                if (replacementIdColumn != null && replacementIdColumn.Value.ToValue(conditionParamsAndValues).IsNotNull())
                {
                    replacementId = Guid.Parse(replacementIdColumn.Value.ToValue(conditionParamsAndValues));
                }

                if (jSonObject.Files != null)
                {
                    foreach (var file in jSonObject.Files)
                    {
                        var fileName = file.ToString();
                        jSonObject.Columns.Add(new Column(fileName, null));
                    }
                }

                var columnValues = new NameValueCollection();

                foreach (Column column in jSonObject.Columns)
                {
                    string clmName = GetColumnName(column.Name);

                    if (clmName == "SiteLanguageId" || clmName == "ContentId")
                    {
                        continue;
                    }

                    string value = column.Value.ToValue(conditionParamsAndValues);

                    if (value != null)
                    {
                        columnValues.Add(clmName, value);
                    }
                }

                tableNameForWhere = tableNameForWhere.Replace("[", "").Replace("]", "");

                // isCreate true also adds CreateDate and CreatedBy, each only if the request did
                // not supply it.
                columnValues = UpdateCollection(columnValues, Guid.Parse(userId), true);

                var insertResult = ListManager.AddAndApproveListItem(tableNameForWhere,
                    replacementId, contentLanguage, columnValues, Guid.Parse(userId), jSonObject.Files);

                if (insertResult.ResultType == ResultType.Successful)
                {
                    var nameValuePair = new NameValueCollection();
                    nameValuePair.Add("ContentId", insertResult.ContentId.ToString());
                    // InsertedId is formatted with the invariant culture, so the text does not
                    // depend on the server's locale.
                    nameValuePair.Add("InsertId", insertResult.InsertedId.ToString(CultureInfo.InvariantCulture));
                    operationResult.Entity = nameValuePair;
                    operationResult.ResultCode = ResultCode.Successful;
                }
                else
                {
                    operationResult.ResultCode = ResultCode.UnsuccessfulOperation;
                    operationResult.Alerts.AddRange(insertResult.Alerts);
                }
            }
            catch (Exception exc)
            {
                operationResult.Alerts.Add(new Alert(exc.FullExceptionMessage(), NotificationType.Error));
                operationResult.ResultCode = ResultCode.UnsuccessfulOperation;
                // Text is set only on this exception path, not when ListManager reports a failure.
                operationResult.Text = "Insert işleminde hata oluştu";
            }

            return operationResult;
        }

        /// <summary>
        /// Adds audit fields in place and returns the same collection. Because a key is added only
        /// when it is absent, values the caller supplies win. Times are local time in "dd.MM.yyyy
        /// HH:mm:ss".
        /// </summary>
        private NameValueCollection UpdateCollection(NameValueCollection conditionCollection, Guid userId, bool isCreate)
        {
            if (isCreate)
            {
                if (conditionCollection["CreateDate"] == null)
                {
                    conditionCollection.Add("CreateDate", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                }

                if (conditionCollection["CreatedBy"] == null)
                {
                    conditionCollection.Add("CreatedBy", userId.ToString());
                }
            }

            if (conditionCollection["UpdateDate"] == null)
            {
                conditionCollection.Add("UpdateDate", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            }

            if (conditionCollection["UpdatedBy"] == null)
            {
                conditionCollection.Add("UpdatedBy", userId.ToString());

            }

            return conditionCollection;
        }

        private static string GetColumnName(string columnFullName)
        {
            // Only the first dot splits the name: "a.b.c" takes "b.c", is wrapped to "[b.c]", and
            // is stripped to "bc".
            var i = columnFullName.IndexOf('.');

            // No dot, or a leading dot, means the whole string is the column: ".Title" becomes
            // "Title" once the dot is stripped.
            if (i <= 0)
            {
                //tablename yazilmadi
                return alphaNumeric.Replace(columnFullName, "");
            }

            var columnName = columnFullName.Substring(i + 1, columnFullName.Length - 1 - i);

            if (!columnName.Contains("[") || !columnName.Contains("]"))
            {
                columnName = "[" + columnName + "]";
            }

            // Stripping also removes the brackets just added. For example, "News.[Title]" and
            // "News.Title" both come back as "Title", and the comparisons with "SiteLanguageId"
            // and "ContentId" rely on this.
            columnName = alphaNumeric.Replace(columnName, "");

            return columnName;
        }

        private string GetTableName(string columnFullName, bool isLiveSite)
        {
            // The table is the part before the first dot; with no dot the whole string is used. A
            // leading dot also keeps the whole string, so ".x" fails the check below.
            var i = columnFullName.IndexOf('.');

            if (i <= 0)
            {
                i = columnFullName.Length;
            }

            var tableName = columnFullName.Substring(0, i);

            if (!isLiveSite)
            {
                // Off the live site, "News" becomes "NewsHistory"; a name that already contains
                // "History" anywhere is left as it is.
                tableName = tableName.Trim(']', '[', ' ');

                if (!tableName.Contains(TableExtensionName))
                {
                    tableName = tableName + TableExtensionName;
                }
            }

            // Brackets are outside the allowed set, so a name already given as "[News]" throws
            // here; only bare names pass.
            if (alphaNumeric.IsMatch(tableName))
            {
                throw new McmsException("Liste adında geçersiz karakterler mevcut");
            }


            // A bare name that passes is wrapped, so "News" is returned as "[News]".
            if (!tableName.Contains("[") || !tableName.Contains("]"))
            {
                tableName = "[" + tableName + "]";
            }

            return tableName;
        }
    }

    /// <summary>
    /// One row of the selection made in Delete and Update; its property names match the column
    /// aliases used there.
    /// </summary>
    public class DataTableModel
    {
        public Guid ContentId
        {
            get;
            set;
        }

        public Guid SiteLanguageId
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }
    }
}
