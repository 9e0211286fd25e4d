/*
 * Turns a data source's stored JSON query description into SQL text plus named parameters for
 * SELECT, INSERT, UPDATE or DELETE, or into a stored-procedure call. The public GetSql overloads
 * load or take the description, set JSonObject and InParameters, and then go through
 * CreateSqlParams (or CreateStoredProcedureParams) to one builder per action. Failures come back
 * as result codes on the OperationResult. For selects, InitSelectDefaultValue must run first: it
 * rewrites list, column, join, sort and filter names in place, and every later string builder
 * reads those rewritten values. SqlParams and _paramsList are created once per instance and are
 * never cleared, so repeated GetSql calls on one instance add to the same parameter list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using DbExtensions;
using MCMS.Common;
using MCMS.Common.Cache;
using MCMS.Common.Extension;
using MCMS.Common.Helper;
using MCMS.Common.Json;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Newtonsoft.Json;
using Omu.ValueInjecter;
using System.Web;

namespace BLL.DataSourceManager
{
    /// <summary>
    /// Holds per-request state (JSonObject, InParameters, SqlParams, generated parameter suffixes),
    /// so one instance should serve one query build.
    /// </summary>
    public class SqlGenerator
    {
        #region Prop

        /// <summary>
        /// Suffix added to list-table names when reading outside the live site; it is also the
        /// marker IsListTable and CreateTableName use to spot names that already point at a history
        /// table.
        /// </summary>
        private const string TableExtensionName = "History";
        /// <summary>
        /// Cache key under which the list-table catalogue returned by ListManager.GetAllList is
        /// stored.
        /// </summary>
        private const string ListKey = "AllList";
        /// <summary>
        /// Decides between live tables and history tables. A query whose History flag is set always
        /// reads history tables. Otherwise, or when no JSON has been loaded yet, the site-wide
        /// setting decides.
        /// </summary>
        public bool IsLiveSite
        {
            get
            {
                if (JSonObject == null)
                    return SettingContext.Current.IsLiveSite;
                if (JSonObject.History)
                {
                    return false;
                }
                return SettingContext.Current.IsLiveSite;
            }
        }

        /// <summary>
        /// Catalogue of known list tables. A cached copy is used only for anonymous requests. For
        /// an authenticated user it is reloaded from ListManager on every read and written back to
        /// the cache. CreateTableName, HasListTable and IsListTable all read it, so on the non-live
        /// path each table-name rewrite can trigger that reload.
        /// </summary>
        public List<ListViewModel> ListOfTable
        {
            get
            {


                // The nested if binds to the cache check, so it passes only when the key exists
                // and the user is missing or not signed in; every other case falls through to a
                // fresh load.
                if (CacheManager.GetInstance().Contains(ListKey))
                    if (
                        HttpContext.Current.User == null ||
                        !HttpContext.Current.User.Identity.IsAuthenticated)
                        return CacheManager.GetInstance().Get<List<ListViewModel>>(ListKey);
                var result = ListManager.GetAllList().ToList();
                CacheManager.GetInstance().Set(ListKey, result);
                return result;
            }
        }

        /// <summary>
        /// Parsed query description. Several builders mutate its lists, columns, sortings and
        /// filters in place, so the object cannot be reused unchanged after a build.
        /// </summary>
        public JSonObject JSonObject { get; set; }
        /// <summary>
        /// Parameters declared on the data source. For selects they supply default values. For
        /// stored procedures they fix which input parameters are sent and in what order.
        /// </summary>
        public List<DataSourceParameter> DataSourceParameters { get; set; }

        /// <summary>
        /// Output of the build: SQL text, command type, variable-list flag and the NameValues
        /// collection that every builder appends to.
        /// </summary>
        private SqlParam SqlParams { get; set; }
        /// <summary>
        /// Caller-supplied values. Extension calls such as ToValue, ToName and IsParmetric resolve
        /// query tokens against this collection.
        /// </summary>
        public NameValueCollection InParameters { get; set; }

        #endregion

        public SqlGenerator()
        {
            InParameters = new NameValueCollection();
            SqlParams = new SqlParam();
            DataSourceParameters = new List<DataSourceParameter>();
        }

        #region Res

        /// <summary>
        /// Random suffixes already issued by GetParamName on this instance; it keeps generated
        /// parameter names unique within one build.
        /// </summary>
        private readonly List<string> _paramsList = new List<string>();

        /// <summary>
        /// Chooses the builder from JSonObject.Action. Insert, Update and Delete have their own
        /// builders, and every other action value, including Select, falls through to GetSelect.
        /// </summary>
        private OperationResult CreateSqlParams()
        {
            OperationResult result;
            switch (JSonObject.Action)
            {
                case ActionType.Insert:
                    result = GetInsert();
                    break;
                case ActionType.Update:
                    result = GetUpdate();
                    break;
                case ActionType.Delete:
                    result = GetDelete();
                    break;
                default:
                    result = GetSelect();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds a stored-procedure call. Each declared parameter becomes an input NameValue taken
        /// from inParameters by name. A name the caller did not supply gets a null value, because
        /// NameValueCollection returns null for a missing key. Default values are not applied on
        /// this path, since only InitSelectDefaultValue does that.
        /// </summary>
        private OperationResult CreateStoredProcedureParams(
            NameValueCollection inParameters,
            string procedureName, List<DataSourceParameter> dataSourceParameters)
        {
            SqlParams.CommandType = CommandType.StoredProcedure;
            for (int index = 0; index < dataSourceParameters.Count; index++)
            {

                var dataSourceParameter = dataSourceParameters[index];
                // The lookup uses the declared name exactly as stored, so the caller's keys must
                // match it.
                var val = inParameters[dataSourceParameter.Name];
                var nameValue = new NameValue(dataSourceParameter.Name, val)
                {
                    ParameterDirection = ParameterDirection.Input
                };
                SqlParams.NameValues.Add(nameValue);

            }

            // For a stored procedure, SqlString carries the procedure name rather than SQL text,
            // and CommandType tells the caller to run it as a procedure.
            SqlParams.SqlString = procedureName;
            var operationResult = new OperationResult(ResultCode.Success)
            {
                ResultCode = ResultCode.Success,
                ResultType = ResultType.Success,
                Title = "Başarılı",
                Entity = SqlParams
            };
            return operationResult;
        }
        #endregion

        #region Metod

        #region Param Res

        private string GetParamName(string column, object value)
        {
            var name = "@";

            if (value.IsParmetric(InParameters) || column.IsParmetric(InParameters))
            {
                if (column.IsParmetric(InParameters))
                {
                    name += column.Replace("$", "");
                }
                else
                {
                    name += value.ToString().Replace("$", "");
                }
            }
            else
            {
                var columnName = column.ToValue(InParameters);
                if (columnName.Contains("[") || columnName.Contains("]"))
                {
                    columnName = columnName.Replace("[", "").Replace("]", "");
                }
                string paramName;
                // Redraws the random suffix until it is one this instance has not yet issued;
                // uniqueness holds only per SqlGenerator instance.
                do
                {
                    paramName = CommonHelper.GenerateAlphaNumericString(6);

                } while (_paramsList.Contains(paramName));
                name += columnName.Replace('.', '_') + paramName;
                _paramsList.Add(paramName);
            }

            return name;
        }

        #endregion

        #region Interface

        /// <summary>
        /// Main entry point. It loads the declared parameters, deserializes dataSource.Query using
        /// the StringConverter, and replaces InParameters with the caller's values or an empty
        /// collection. It then builds SQL or a procedure call depending on DataSourceType. JSON
        /// parse errors map to FoundNotJson and any other exception maps to ExceptionError, each
        /// with the exception message in Text.
        /// </summary>
        public OperationResult GetSql(DataSourceViewModel dataSource, NameValueCollection inParameters = null)
        {
            // This lookup sits outside the try block, so an exception thrown here propagates to
            // the caller instead of becoming a result code.
            DataSourceParameters = DataSourceManager.GetDataSourceParametersByDataSourceId(dataSource.Id);
            var operationResult = new OperationResult(ResultCode.Success);

            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.Converters.Add(new StringConverter());

            try
            {

                JSonObject = JsonConvert.DeserializeObject<JSonObject>(dataSource.Query, jsonSerializerSettings);
                // A null or empty collection is replaced by a new one, so later code can index
                // InParameters and add defaults to it without null checks.
                if (inParameters != null && inParameters.Count > 0)
                {
                    InParameters = inParameters;

                }
                else
                {
                    InParameters = new NameValueCollection();
                }
                if (dataSource.DataSourceType == Models.Enum.DataSourceType.Sql)
                {
                    operationResult = CreateSqlParams();
                }
                else
                {
                    operationResult = CreateStoredProcedureParams(InParameters, dataSource.StoredProcedureName,
                        DataSourceParameters);
                }
            }
            catch (JsonReaderException jsonReaderException)
            {
                operationResult.ResultCode = ResultCode.FoundNotJson;
                operationResult.Text = jsonReaderException.Message;
            }
            catch (Exception exception)
            {
                operationResult.ResultCode = ResultCode.ExceptionError;
                operationResult.Text = exception.Message;
            }
            return operationResult;
        }
        /// <summary>
        /// Builds SQL directly from an already-parsed description and always takes the SQL path.
        /// DataSourceParameters is emptied, so no declared defaults are merged into InParameters.
        /// </summary>
        public OperationResult GetSql(JSonObject jsonRootObject, NameValueCollection inParameters = null)
        {
            JSonObject = jsonRootObject;
            DataSourceParameters = new List<DataSourceParameter>();

            var operationResult = new OperationResult(ResultCode.Success);

            try
            {
                if (inParameters != null && inParameters.Count > 0)
                {
                    InParameters = inParameters;

                }
                else
                {
                    InParameters = new NameValueCollection();
                }
                operationResult = CreateSqlParams();
            }
            catch (JsonReaderException jsonReaderException)
            {
                operationResult.ResultCode = ResultCode.FoundNotJson;
                operationResult.Text = jsonReaderException.Message;
            }
            catch (Exception exception)
            {
                operationResult.ResultCode = ResultCode.ExceptionError;
                operationResult.Text = exception.Message;
            }
            return operationResult;
        }
        /// <summary>
        /// Looks the data source up by numeric id. If none is found it returns
        /// SqlGeneratorQueryNotFound without touching any state. Otherwise it copies the entity
        /// into a view model and delegates to the view-model overload.
        /// </summary>
        public OperationResult GetSql(int id, NameValueCollection inParameters = null)
        {
            var operationResult = new OperationResult(ResultCode.Success);

            var dataSource = DataSourceManager.GetDataSourceById(id);
            if (dataSource == null)
            {
                operationResult.ResultCode = ResultCode.SqlGeneratorQueryNotFound;
                operationResult.Text = "Veri kaynağı bulunamadı";
                return operationResult;
            }
            var viewModel = new DataSourceViewModel();
            // ValueInjecter copies the properties that match by name from the entity onto the view
            // model, including Id, Query, DataSourceType and StoredProcedureName, which the
            // delegate uses.
            viewModel.InjectFrom(dataSource);
            return GetSql(viewModel, inParameters);
        }


        /// <summary>
        /// Same flow as the id overload, but the data source is found by its key string.
        /// </summary>
        public OperationResult GetSql(string key, NameValueCollection inParameters = null)
        {
            var operationResult = new OperationResult(ResultCode.Success);

            var dataSource = DataSourceManager.GetDataSourceByKey(key);
            if (dataSource == null)
            {
                operationResult.ResultCode = ResultCode.SqlGeneratorQueryNotFound;
                operationResult.Text = "Veri kaynağı bulunamadı";
                return operationResult;
            }
            var viewModel = new DataSourceViewModel();
            viewModel.InjectFrom(dataSource);
            return GetSql(viewModel, inParameters);
        }
        #endregion

        //SELECT
        #region Select
        private OperationResult GetSelect()
        {
            // Normalisation must come first: the field, join, filter and order builders below all
            // read names that InitSelectDefaultValue has rewritten, and it also reports a missing
            // FROM or a join without an ON.
            var operationResult = InitSelectDefaultValue();
            if (operationResult.ResultCode != ResultCode.Success)
            {
                return operationResult;
            }

            var selectFields = GetSelectFields();
            var selectJoin = GetSelectJoin();
            var where = GetWhere();
            var selectOrder = GetSelectOrder();

            string distinct = null;
            if (JSonObject.Distinct)
            {
                distinct = "DISTINCT ";
            }
            // A limit of 0 means unset and becomes TOP 1000; -1 removes TOP entirely. Any other
            // value is used as given.
            if (JSonObject.Limit == 0)
            {
                JSonObject.Limit = 1000;
            }
            var limit = JSonObject.Limit != -1 ? string.Format(" TOP {0} ", JSonObject.Limit) : null;
            // When Count is requested, paging is switched off and a windowed total column is
            // prepared. That column is emitted only in the live-site and list-table non-paging
            // forms; the plain history form leaves it out.
            var count = "COUNT(1) OVER () AS [TotalRow],";
            if (JSonObject.Count)
            {
                JSonObject.Paging = null;
            }
            else
            {
                count = string.Empty;
            }
            // Paging wraps the query in a CTE that numbers rows as PageRow and counts them as
            // TotalRow. An outer SELECT over that CTE, aliased SQ, keeps one page.
            if (JSonObject.Paging != null)
            {
                var selectFieldsForCte = GetSelectFieldsForCte();
                var selectFieldsForSq = GetSelectFieldsForSQ();

                SqlBuilder orderSqlBuilder;
                if (IsLiveSite)
                {
                    // Live site: the CTE body is the joined, filtered select with PageRow and
                    // TotalRow taken from GetSelectFieldsForCte.
                    orderSqlBuilder = SQL.WITH("CTE AS ( ").SELECT(distinct).Append(selectFieldsForCte).Append(selectJoin)
                        .WHERE()
                        ._If(!string.IsNullOrWhiteSpace(where), where)
                        .Append(" ) ");
                }
                else if (IsListTable)
                {
                    // History list tables: the inner select numbers rows per ContentId (PartRow).
                    // TEMP keeps only PartRow = 1, the newest row per content, and adds PageRow
                    // and TotalRow through GetSelectFieldsForTemp. The ")" inside the WHERE string
                    // closes the CTE.
                    var selectFieldsForTemp = GetSelectFieldsForTemp();
                    orderSqlBuilder = SQL.WITH("CTE AS ( ")
                        .SELECT(selectFieldsForTemp)
                        .FROM(
                            SQL.SELECT(distinct).Append(selectFieldsForCte).Append(selectJoin).WHERE()
                                ._If(!string.IsNullOrWhiteSpace(where), where),
                            "TEMP"
                            )
                        .WHERE("PartRow = 1)");
                }
                else
                {
                    orderSqlBuilder = SQL.WITH("CTE AS ( ")
                        .SELECT(distinct).Append(selectFieldsForCte).Append(selectJoin).WHERE()
                        ._If(!string.IsNullOrWhiteSpace(where), where)
                        .Append(" ) ");
                }

                // Page bounds come from the page index and page size. Example: PageIndex resolving
                // to "3" with PageItems 20 keeps PageRow > 40 and PageRow <= 60. A PageIndex that
                // does not parse as an integer throws, and GetSql reports it as ExceptionError.
                // TOP, when set, still caps the outer select.
                orderSqlBuilder.Append(SQL.SELECT("").Append(limit).Append(selectFieldsForSq)
                    .FROM("CTE").Append(" AS SQ")
                    .WHERE("PageRow >"+((int.Parse(JSonObject.Paging.PageIndex.ToValue(InParameters)) - 1) * JSonObject.Paging.PageItems))
                    .WHERE("PageRow <=" + (int.Parse(JSonObject.Paging.PageIndex.ToValue(InParameters)) * JSonObject.Paging.PageItems))
                    );
                SqlParams.SqlString = orderSqlBuilder.ToString();
            }
            else if (IsLiveSite)
            {
                // Live site without paging: one flat select with optional DISTINCT, TOP, total
                // column, joins, filter and ORDER BY.
                SqlParams.SqlString = SQL.SELECT(distinct).Append(limit).Append(count).Append(selectFields).Append(selectJoin).WHERE()
                    ._If(!string.IsNullOrWhiteSpace(where), where)
                    .ORDER_BY()
                    ._If(!string.IsNullOrWhiteSpace(selectOrder), selectOrder)
                    .ToString();
            }
            else if (IsListTable)
            {
                // History list tables without paging: rows are reduced to the newest per ContentId
                // through TEMP. There is no TOP and no outer ORDER BY; sorting only feeds the
                // PageRow numbering in GetSelectFieldsForTemp.
                var selectFieldsForTemp = GetSelectFieldsForTemp();
                var selectFieldsForCte = GetSelectFieldsForCte();
                SqlParams.SqlString = SQL.SELECT(selectFieldsForTemp)
                    .FROM(
                        SQL.SELECT(distinct).Append(count).Append(selectFieldsForCte).Append(selectJoin).WHERE()
                            ._If(!string.IsNullOrWhiteSpace(where), where),
                        "TEMP"
                        ).WHERE("PartRow = 1")
                    .ToString();
            }
            else
            {
                // Non-live queries that touch no list table: a flat select like the live form, but
                // without the total column.
                SqlParams.SqlString = SQL.SELECT(distinct).Append(limit).Append(selectFields).Append(selectJoin).WHERE()
                    ._If(!string.IsNullOrWhiteSpace(where), where)
                    .ORDER_BY()
                    ._If(!string.IsNullOrWhiteSpace(selectOrder), selectOrder)
                    .ToString();
            }

            operationResult.Entity = SqlParams;
            return operationResult;
        }

        /// <summary>
        /// Prepares JSonObject for a select. It flags queries that use a variable list table,
        /// checks that exactly one FROM list remains after turning any extra FROMs into inner
        /// joins, and rewrites table names, ON clauses, sort columns, column names and aliases into
        /// bracketed, table-qualified form. It also adds an [Id] column outside the live site,
        /// qualifies filters, and finally merges declared parameter defaults into InParameters.
        /// Returns a failure result for a missing FROM or an ON-less join.
        /// </summary>
        private OperationResult InitSelectDefaultValue()
        {
            var operationResult = new OperationResult(ResultCode.Success);
            bool containVariable = false;
            // Sets IsContainVariableList when any list used by the query matches a catalogue table
            // marked ContainsVariable. Matching compares the list name with brackets removed
            // against TableName exactly.
            foreach (var tableList in ListOfTable)
            {
                List queryList = null;
                foreach (var json in JSonObject.Lists)
                {
                    // This strips brackets from each list name in place. It only runs when the
                    // catalogue is non-empty, and GetTableName re-brackets the names further down
                    // either way.
                    json.Name = json.Name.Replace("[", "").Replace("]", "");
                    if (json.Name.Trim(']', '[', ' ') == tableList.TableName)
                    {
                        queryList = json;
                        break;
                    }


                }
                if (queryList != null && tableList.ContainsVariable)
                {
                    containVariable = true;
                    break;
                }

            }

            SqlParams.IsContainVariableList = containVariable;

            // Lists with JoinType None are FROM candidates. At least one is required, and the
            // first is kept as FROM.
            var froms = JSonObject.Lists.Where(i => i.JoinType == JoinType.None).ToList();
            if (!froms.Any())
            {
                operationResult.ResultCode = ResultCode.SqlGeneratorJoinNotFrom;
                operationResult.Text = "From ifadesi eksik";
                return operationResult;
            }
            // Every FROM after the first must carry an ON expression and is converted to an inner
            // join. Example: three None lists give one FROM and two INNER JOINs.
            if (froms.Count() > 1)
            {
                var isFromValue = true;
                foreach (var list in froms)
                {
                    if (isFromValue)
                    {
                        isFromValue = false;
                    }
                    else
                    {
                        if (list.On.IsNull())
                        {
                            operationResult.ResultCode = ResultCode.SqlGeneratorJoinOnNull;
                            operationResult.Text = "Join ifadesinde ilişkilendirme yok";
                            return operationResult;
                        }
                        list.JoinType = JoinType.Inner;
                    }
                }
            }
            // Each list name goes through GetTableName (brackets, a history suffix off the live
            // site, an alias when the name contains a space). ShortName falls back to that
            // rewritten name.
            foreach (var from in JSonObject.Lists)
            {
                from.Name = GetTableName(from.Name);
                if (from.ShortName.IsNull())
                {
                    from.ShortName = from.Name;
                }

                if (from.JoinType != JoinType.None)
                {
                    // The ON text is split on the literal, case-sensitive "AND". Each part is
                    // split on "=", and only its first two sides are used. Example on the live
                    // site: "Page.Id = Content.PageId" becomes "[Page].[Id]=[Content].[PageId]".
                    // Off the live site, with Page a list table, the first side becomes
                    // "[PageHistory].[Id]".
                    var items = from.On.Split(new[] { "AND" }, StringSplitOptions.None);
                    StringBuilder sb = new StringBuilder();
                    foreach (var item in items)
                    {
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            var onItem =
                                item
                                    .ToValue(InParameters)
                                    .Split('=')
                                    .Select(i => item.IsParmetric(InParameters) ? i.Trim().QuoteName() : i.Trim()).ToArray();
                            var onItem0 = GetTableName(onItem[0]) + "." + GetColumnName(onItem[0]);
                            var onItem1 = GetTableName(onItem[1]) + "." + GetColumnName(onItem[1]);
                            sb.Append(onItem0);
                            sb.Append('=');
                            sb.Append(onItem1);
                            sb.Append(" AND ");
                        }
                    }
                    // Removes the final " AND " appended after the last condition; 5 is its
                    // length.
                    from.On = sb.TrimLast(5).ToString();
                }
            }

            // Sort columns become table-qualified. A column with no table prefix is assigned the
            // first FROM list, whose Name was already rewritten by the loop above.
            foreach (var sorting in JSonObject.Sorting)
            {
                var tableName = GetTableNameForColumn(sorting.Column);
                if (tableName.IsNull())
                {
                    tableName = froms.First().Name;
                }

                sorting.Column = tableName + "." + GetColumnName(sorting.Column);
            }

            // With no columns given, every column of every list is selected, read from
            // DataSourceManager by table name with brackets removed.
            if (!JSonObject.Columns.Any())
            {
                foreach (var list in JSonObject.Lists)
                {
                    var tableName = list.Name;
                    tableName = tableName.Replace("[", "");
                    tableName = tableName.Replace("]", "");
                    var columnNames = DataSourceManager.GetColumnNameByTableName(tableName);
                    foreach (var name in columnNames)
                    {
                        var colName = tableName + "." + name;
                        JSonObject.Columns.Add(new Column(colName, ""));
                    }
                }
            }

            // Column names are resolved through ToName first, so a parametric name is replaced
            // before being qualified. A name that yields no column is emitted as a quoted literal
            // with the alias ERROR instead of failing the build.
            foreach (var column in JSonObject.Columns)
            {

                var replaceVariable = column.Name.ToName(InParameters);
                var columnName = GetColumnName(replaceVariable);
                if (columnName.IsNull())
                {
                    column.Name = "'" + column.Name + "'";
                    column.As = "ERROR";
                }
                else
                {
                    var tableName = GetTableNameForColumn(replaceVariable);
                    if (tableName.IsNull())
                    {
                        column.Name = columnName;
                    }
                    else
                    {
                        column.Name = tableName + "." + columnName;
                    }
                }

                // Without an explicit alias, the bare column name is used unless an earlier column
                // already holds it. In that case the alias is built from the qualified name.
                // Example: Page.Title then Content.Title gives [Title] and [Content_Title].
                if (column.As.IsNull())
                {
                    if (JSonObject.Columns.Where(i => i.As.ToValue(InParameters) == columnName).Any())
                    {
                        var alias = column.Name.Replace("[", "");
                        alias = alias.Replace("]", "");
                        alias = alias.Replace('.', '_');
                        alias = "[" + alias + "]";
                        column.As = alias;
                    }
                    else
                    {
                        column.As = columnName;
                    }
                }
                else
                {

                    // Explicit aliases are normalised the same way: brackets removed, dots
                    // replaced by underscores, then re-bracketed, so "a.b" becomes "[a_b]".
                    var alias = column.As.Replace("[", "");
                    alias = alias.Replace("]", "");
                    alias = alias.Replace('.', '_');
                    alias = "[" + alias + "]";
                    column.As = alias;
                }
            }
            // Off the live site an [Id] column from the first FROM list is guaranteed, because the
            // history forms order and count by [TEMP].[Id] and by the FROM table's [Id].
            if (!IsLiveSite)
            {

                var first = JSonObject.Lists.First(i => i.JoinType == JoinType.None);
                if (JSonObject.Columns.Count(i => i.As == "[Id]") <= 0)
                {
                    var id = first.Name + ".[Id]";
                    JSonObject.Columns.Add(new Column(id, "[Id]"));
                }
            }


            // Filter columns are qualified when they carry a table prefix, and a missing criteria
            // defaults to "=".
            foreach (var filter in JSonObject.Filters)
            {
                var tableName = GetTableNameForColumn(filter.Column);
                var column = GetColumnName(filter.Column);
                filter.Column = tableName.IsNotNull() ? tableName + "." + column : filter.Column;
                if (filter.Criteria.ToValue(InParameters).IsNull())
                {
                    filter.Criteria = "=";
                }
            }
            // Declared defaults are added last. GetWhere and the paging index parse, which run
            // afterwards, see them; the ON, column and alias resolution earlier in this method
            // does not.
            foreach (var item in DataSourceParameters)
            {
                if (InParameters[item.Name].IsNull())
                {
                    InParameters.Add(item.Name, item.DefaultValue);

                }
            }

            return operationResult;
        }

        /// <summary>
        /// Emits the FROM and JOIN clauses, visiting Lists in order, each with a NOLOCK table hint.
        /// Outer maps to LEFT JOIN, and any join type other than None or Outer is treated as INNER
        /// JOIN.
        /// </summary>
        private SqlBuilder GetSelectJoin()
        {
            SqlBuilder sqlBuilder = new SqlBuilder();
            foreach (List list in JSonObject.Lists)
            {
                switch (list.JoinType)
                {
                    case JoinType.Inner:
                        sqlBuilder.INNER_JOIN(string.Format("{0} AS {1} WITH (NOLOCK) ON {2} ", list.Name, list.ShortName,
                            list.On));
                        break;
                    case JoinType.Outer:
                        sqlBuilder.LEFT_JOIN(string.Format("{0} AS {1} WITH (NOLOCK) ON {2} ", list.Name, list.ShortName,
                            list.On));
                        break;
                    case JoinType.None:
                        sqlBuilder.FROM(string.Format(" {0} AS {1} WITH (NOLOCK) ", list.Name, list.ShortName));
                        break;
                    default:
                        sqlBuilder.INNER_JOIN(string.Format("{0} AS {1} WITH (NOLOCK) ON {2} ", list.Name, list.ShortName,
                            list.On));
                        break;
                }
            }
            return sqlBuilder;
        }

        /// <summary>
        /// Case-insensitive check of a bare table name against the catalogue; the name must already
        /// have its brackets trimmed to match.
        /// </summary>
        public bool HasListTable(string tableName)
        {

            return ListOfTable.Select(i => i.TableName.ToLower()).ToList().Contains(tableName.ToLower());
        }
        /// <summary>
        /// True when any list in the query is a catalogue table or its name contains "history"
        /// (case-insensitive, surrounding brackets and spaces trimmed). After the non-live rewrite,
        /// every catalogue table carries the suffix, so either test catches it.
        /// </summary>
        public bool IsListTable
        {
            get

            {
                var lists = ListOfTable.Select(i => i.TableName.ToLower()).ToList();

                var result = false;
                foreach (var item in JSonObject.Lists)
                {
                    var tableName = item.Name.ToLower().Trim(']', '[', ' ');
                    if (lists.Contains(tableName) || tableName.Contains(TableExtensionName.ToLower()))
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns the text after the first dot, bracketed unless it already has both brackets.
        /// Input with no dot, or a dot at position 0, is returned unchanged. Example: "p.Title"
        /// gives "[Title]", while "Title" stays "Title".
        /// </summary>
        private static string GetColumnName(string columnFullName)
        {

            var indexOf = columnFullName.IndexOf('.');
            if (indexOf <= 0) return columnFullName;

            var columnName = columnFullName.Substring(indexOf + 1, columnFullName.Length - 1 - indexOf);
            if (!columnName.Contains("[") || !columnName.Contains("]"))
            {
                columnName = "[" + columnName + "]";
            }
            return columnName;
        }

        /// <summary>
        /// Returns the bracketed table part of a dotted name. For a name without a dot, a space
        /// marks an alias: "Page p" gives "[Page] AS  p", keeping the space that precedes the
        /// alias. Otherwise the whole string is treated as the table name.
        /// </summary>
        private string GetTableName(string columnFullName)
        {
            var indexOf = columnFullName.IndexOf('.');

            if (indexOf <= 0)
            {
                indexOf = columnFullName.IndexOf(' ');

                if (indexOf > 0)
                {
                    var asName = columnFullName.Substring(indexOf, columnFullName.Length - indexOf);
                    asName = " AS " + asName;
                  
                    return CreateTableName(columnFullName.Substring(0,indexOf)) + asName;
                }
            }

            if (indexOf <= 0)
            {
                indexOf = columnFullName.Length;
            }
            var tablename = columnFullName.Substring(0, indexOf);
            return CreateTableName(tablename);
        }

        /// <summary>
        /// Like GetTableName, but returns null when there is no table prefix, so callers can tell a
        /// bare column from a qualified one.
        /// </summary>
        private string GetTableNameForColumn(string columnFullName)
        {
            var indexOf = columnFullName.IndexOf('.');
            if (indexOf <= 0)
            {
                return null;
            }
            var tablename = columnFullName.Substring(0, indexOf);
            return CreateTableName(tablename);
        }

        /// <summary>
        /// Off the live site, a catalogue table is redirected to its history table unless the name
        /// already contains "History" (case-sensitive). Example: "Page" becomes "[PageHistory]" off
        /// the live site and "[Page]" on it. A name lacking either bracket is wrapped in brackets.
        /// </summary>
        private string CreateTableName(string tableName)
        {
            if (!IsLiveSite)
            {
                tableName = tableName.Trim(']', '[', ' ');
                if (HasListTable(tableName) && !tableName.Contains(TableExtensionName))
                {
                    tableName = tableName + TableExtensionName;
                }
            }
            if (!tableName.Contains("[") || !tableName.Contains("]"))
            {
                tableName = "[" + tableName + "]";
            }
            return tableName;
        }

        /// <summary>
        /// Comma-separated "name AS alias" list built from the normalised columns.
        /// </summary>
        private string GetSelectFields()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Column column in JSonObject.Columns)
            {
                stringBuilder.Append(column.Name);
                stringBuilder.Append(" AS ");
                stringBuilder.Append(column.As);
                stringBuilder.Append(',');
            }
            return stringBuilder.TrimLast(1).ToString();
        }

        /// <summary>
        /// Outer page select over the CTE alias SQ. It relies on the CTE exposing every column
        /// alias plus TotalRow and PageRow, which both CTE forms in GetSelect provide.
        /// </summary>
        private string GetSelectFieldsForSQ()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Column column in JSonObject.Columns)
            {
                stringBuilder.Append(" [SQ].");
                stringBuilder.Append(column.As);
                stringBuilder.Append(" AS ");
                stringBuilder.Append(column.As);
                stringBuilder.Append(',');
            }
            stringBuilder.Append("[SQ].[TotalRow] AS [TotalRow],");
            stringBuilder.Append("[SQ].[PageRow] AS [PageRow]");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Projection over TEMP. It re-exposes each alias and adds PageRow, numbered by the
        /// TEMP-level sort or, without one, by [TEMP].[Id] ascending, plus a TotalRow counting
        /// [TEMP].[Id].
        /// </summary>
        private string GetSelectFieldsForTemp()
        {
            var order = GetSelectTempOrder();
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Column column in JSonObject.Columns)
            {
                stringBuilder.Append(" [TEMP].");
                stringBuilder.Append(column.As);
                stringBuilder.Append(" AS ");
                stringBuilder.Append(column.As);
                stringBuilder.Append(',');
            }
            stringBuilder.Append(" ROW_NUMBER() OVER(ORDER BY ");
            if (string.IsNullOrWhiteSpace(order))
            {
                stringBuilder.Append("[TEMP].[Id]");
                stringBuilder.Append(" ASC ");
            }
            else
            {
                stringBuilder.Append(order);
            }
            stringBuilder.Append(") PageRow, ");
            stringBuilder.Append("COUNT([TEMP].[Id]) OVER () TotalRow ");

            return stringBuilder.ToString();
        }
        /// <summary>
        /// Prefix of window columns for the CTE or TEMP inner select, followed by the normal field
        /// list. On the live site, and for paged non-list queries, it adds PageRow (sort order, or
        /// the FROM table's Id descending) and TotalRow. For list tables and for unpaged history
        /// queries it adds PartRow instead.
        /// </summary>
        private string GetSelectFieldsForCte()
        {
            var order = GetSelectOrder();
            var first = JSonObject.Lists.First(i => i.JoinType == JoinType.None);
            StringBuilder stringBuilder = new StringBuilder();
            if (IsLiveSite)
            {
                stringBuilder.Append(" ROW_NUMBER() OVER(ORDER BY ");
                if (string.IsNullOrWhiteSpace(order))
                {
                    stringBuilder.Append(first.Name);
                    stringBuilder.Append(".[Id]");
                    stringBuilder.Append(" DESC ");
                }
                else
                {
                    stringBuilder.Append(order);
                }
                stringBuilder.Append(") PageRow, ");
                stringBuilder.Append("COUNT( ");
                stringBuilder.Append(first.Name);
                stringBuilder.Append(".[Id]");
                stringBuilder.Append(") OVER () TotalRow, ");

            }
            else if (JSonObject.Paging != null)
            {
                // Partitioning by ContentId and ordering by Id descending makes row 1 the newest
                // row per content, which the outer PartRow = 1 filter keeps.
                if (IsListTable)
                {
                    stringBuilder.Append("ROW_NUMBER() OVER (PARTITION BY ");
                    stringBuilder.Append(first.Name);
                    stringBuilder.Append(".[ContentId]");
                    stringBuilder.Append("ORDER BY ");
                    stringBuilder.Append(first.Name);
                    stringBuilder.Append(".[Id]");
                    stringBuilder.Append(" DESC ");
                    stringBuilder.Append(") PartRow, ");
                }
                else
                {
                    stringBuilder.Append(" ROW_NUMBER() OVER(ORDER BY ");
                    stringBuilder.Append(string.IsNullOrWhiteSpace(order) ? first.Name + ".[Id] DESC " : order);
                    stringBuilder.Append(") PageRow, COUNT(");
                    stringBuilder.Append(first.Name);
                    stringBuilder.Append(".[Id]) OVER () TotalRow, ");
                }

            }
            else
            {
                // Unpaged history queries always take the PartRow form. GetSelect uses it only in
                // the list-table branch; the other non-live branch calls GetSelectFields directly.
                stringBuilder.Append("ROW_NUMBER() OVER (PARTITION BY ");
                stringBuilder.Append(first.Name);
                stringBuilder.Append(".[ContentId]");
                stringBuilder.Append("ORDER BY ");
                stringBuilder.Append(first.Name);
                stringBuilder.Append(".[Id]");
                stringBuilder.Append(" DESC ");
                stringBuilder.Append(") PartRow, ");
            }
            stringBuilder.Append(GetSelectFields());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds the ORDER BY list with all descending sorts first, then ascending ones (None
        /// counts as ascending), whatever their original order. Example: A ascending and B
        /// descending give " B DESC, A ASC". Returns an empty string when there are no sorts.
        /// </summary>
        private string GetSelectOrder()
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<Sorting> descending = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Desc).ToList();
            if (descending.Any())
            {
                foreach (Sorting sorting in descending)
                {
                    stringBuilder.Append(" ");
                    stringBuilder.Append(sorting.Column);
                    stringBuilder.Append(" DESC,");
                }
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
            List<Sorting> ascending = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Asc || i.Direction == SortDirection.None).ToList();
            if (ascending.Any())
            {
                if (descending.Count != 0)
                {
                    stringBuilder.Append(',');
                }
                foreach (Sorting sorting in ascending)
                {
                    stringBuilder.Append(" ");
                    stringBuilder.Append(sorting.Column);
                    stringBuilder.Append(" ASC,");
                }
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Same ordering rule as GetSelectOrder, but each column is rewritten to [TEMP] plus its
        /// column part, dropping the table qualifier added in InitSelectDefaultValue.
        /// </summary>
        private string GetSelectTempOrder()
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<Sorting> descending = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Desc).ToList();
            if (descending.Any())
            {
                foreach (Sorting sorting in descending)
                {
                    stringBuilder.Append(" ");
                    stringBuilder.Append("[TEMP].");
                    stringBuilder.Append(GetColumnName(sorting.Column));
                    stringBuilder.Append(" DESC,");
                }
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
            List<Sorting> ascending = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Asc || i.Direction == SortDirection.None).ToList();
            if (ascending.Any())
            {
                if (descending.Count != 0)
                {
                    stringBuilder.Append(',');
                }
                foreach (Sorting sorting in ascending)
                {
                    stringBuilder.Append(" ");
                    stringBuilder.Append("[TEMP].");
                    stringBuilder.Append(GetColumnName(sorting.Column));
                    stringBuilder.Append(" ASC,");
                }
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }
            return stringBuilder.ToString();
        }


        #endregion
        #region Update

        private OperationResult GetUpdate()
        {
            var operationResult = new OperationResult(ResultCode.Success);
            var from = JSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.None);
            if (from == null || JSonObject.Columns.Count == 0)
            {
                operationResult.ResultCode = ResultCode.SqlGeneratorJoinNotFrom;
                return operationResult;
            }
            var stringBuilder = new StringBuilder();

            foreach (var column in JSonObject.Columns)
            {
                var colVal = column.Value.ToValue(InParameters);
                var param = GetParamName(column.Name, column.Value);

                stringBuilder.Append("[");
                // Closing brackets are doubled so the resolved column name stays inside its
                // bracket quoting.
                stringBuilder.Append(column.Name.ToValue(InParameters)?.Replace("]", "]]"));
                stringBuilder.Append("]");
                stringBuilder.Append("=");
                stringBuilder.Append(param);
                SqlParams.NameValues.Add(new NameValue(param, colVal));
                stringBuilder.Append(",");
            }
            var values = stringBuilder.TrimLast(1).ToString();
            var where = GetWhere();

            SqlParams.SqlString = SQL.UPDATE(from.Name).SET(values).WHERE(where).ToString();

            operationResult.Entity = SqlParams;
            return operationResult;
        }

        private string GetUpdateWhere()
        {
            var stringBuilder = new StringBuilder();
            foreach (var filter in JSonObject.Filters)
            {
                var value = InParameters[filter.Column];
                if (value == null)
                {
                    stringBuilder.Append("NULL");
                }
                else
                {
                    stringBuilder.Append(filter.Column);
                    stringBuilder.Append("=");
                    stringBuilder.Append("@");
                    stringBuilder.Append(filter.Column);
                    SqlParams.NameValues.Add(new NameValue("@" + filter.Column, value));
                }
                stringBuilder.Append(" AND");
            }
            return stringBuilder.ToString().TrimEnd(" AND".ToArray());
        }

        #endregion

        #region Delete

        /// <summary>
        /// Builds a DELETE from the first FROM list, filtered by GetWhere. Names are used as given,
        /// because the select normalisation does not run for deletes.
        /// </summary>
        private OperationResult GetDelete()
        {
            var operationResult = new OperationResult(ResultCode.Success);
            var from = JSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.None);
            if (from == null)
            {
                operationResult.ResultCode = ResultCode.SqlGeneratorJoinNotFrom;
                return operationResult;
            }
            string where = GetWhere();

            SqlParams.SqlString = SQL.DELETE_FROM(from.Name).WHERE(where).ToString();

            operationResult.Entity = SqlParams;
            return operationResult;
        }

        #endregion

        #region Insert

        /// <summary>
        /// Builds an INSERT into the first FROM list. Column names are bracketed, each value gets a
        /// parameter from GetParamName, and its resolved value is stored in NameValues in column
        /// order.
        /// </summary>
        private OperationResult GetInsert()
        {
            var operationResult = new OperationResult(ResultCode.Success);

            var from = JSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.None);
            if (from == null)
            {
                operationResult.ResultCode = ResultCode.SqlGeneratorJoinNotFrom;
                return operationResult;
            }
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(from.Name);
            stringBuilder.Append("(");
            foreach (var column in JSonObject.Columns)
            {
                stringBuilder.Append("[");
                stringBuilder.Append(column.Name);
                stringBuilder.Append("]");
                stringBuilder.Append(",");
            }
            stringBuilder.TrimLast(1).Append(")");

            var dataValuesList = new List<object>();

            foreach (var column in JSonObject.Columns)
            {
                var replaceVariable = column.Value.ToValue(InParameters);
                var param = GetParamName(column.Name, column.Value);
                dataValuesList.Add(param);
                SqlParams.NameValues.Add(new NameValue(param, replaceVariable));
            }
            // The builder's text holds positional {n} placeholders for VALUES. string.Format fills
            // them with the matching parameter names, so the SQL refers to the named parameters
            // already added.
            SqlParams.SqlString = string.Format(SQL.INSERT_INTO(stringBuilder.ToString()).VALUES(dataValuesList.ToArray()).ToString(),dataValuesList.ToArray());

            operationResult.Entity = SqlParams;
            return operationResult;
        }

        #endregion

        #endregion

        #region Where
        private string GetWhere()
        {
            if (JSonObject.Filters.Count == 0)
            {
                return null;
            }
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var filter in JSonObject.Filters)
            {
                string paramName = null;


                var value = filter.Value.ToValue(InParameters);
                if (value == null)
                {
                    if (filter.Criteria == "<>")
                    {
                        stringBuilder.Append(filter.Column.ToName(InParameters));
                        stringBuilder.Append(" IS NOT NULL");
                    }
                    else
                    {
                        stringBuilder.Append(filter.Column.ToName(InParameters));
                        stringBuilder.Append(" ");
                        stringBuilder.Append(" IS ");
                        stringBuilder.Append(" ");
                        stringBuilder.Append("NULL");
                    }
                }
                else
                {
                    paramName = GetParamName(filter.Column, filter.Value);
                    stringBuilder.Append(filter.Column.ToName(InParameters));
                    stringBuilder.Append(" ");
                    stringBuilder.Append(filter.Criteria);
                    stringBuilder.Append(" ");
                    stringBuilder.Append(paramName);

                    // Shared parametric names can recur across filters, so a parameter is added
                    // only the first time its name appears.
                    if (SqlParams.NameValues.Count(i => i.Name == paramName) <= 0)
                    {
                        SqlParams.NameValues.Add(new NameValue(paramName, value));
                    }

                }

                stringBuilder.Append(" AND ");
            }

            // Removes the " AND " appended after the last condition.
            var result = stringBuilder.TrimLast(" AND ".Length).ToString();
            return result;
        }


        #endregion


    }
}
