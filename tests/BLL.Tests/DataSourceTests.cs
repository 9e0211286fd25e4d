/*
 * Integration tests that drive DataSourceManager and SqlGenerator against a database: storing data
 * source definitions, discovering columns and procedures, generating SQL, reading results, writing
 * outputs and performing writes. Each test builds its own fixtures through the helpers. NewList
 * creates a list, optionally with a workflow step for a fresh role that Guest holds. AddItem adds
 * approved items, NewDataSource stores a query, and Run executes one and asserts success. Unique
 * gives fixtures from different tests and runs distinct names. The constructor calls Host before
 * every test to set the hosting data, HttpContext and culture the managers read; the live-site
 * test repeats this inside a second AppDomain.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using BLL.DataSourceManager;
using MCMS.Common;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Models.Enum;
using Newtonsoft.Json;
using Xunit;
using Dsm = BLL.DataSourceManager.DataSourceManager;

namespace BLL.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each Fact, so the constructor's Host call runs before every
    /// test, not once per class.
    /// </summary>
    public class DataSourceTests
    {
        /// <summary>
        /// Guest is the user id the fixtures pass as creator, updater, role holder and item author,
        /// so the workflow step from NewList applies to every write made in its name.
        /// </summary>
        private static readonly Guid Guest = new Guid("22222222-2222-2222-2222-222222222222");
        /// <summary>
        /// Tr is the language id passed when items are added, updated and read back; the list-table
        /// test reads the Tr version and the En version of its items separately.
        /// </summary>
        private static readonly Guid Tr = new Guid("11111111-1111-1111-1111-111111111111");
        private static readonly Guid En = new Guid("33333333-3333-3333-3333-333333333333");

        /// <summary>
        /// Setup goes through the same Host method the live-site domain calls, so both domains
        /// start from identical request, user and culture state, differing only in the application
        /// path.
        /// </summary>
        public DataSourceTests()
        {
            Host(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// appPath sets which Web.config the hosting code sees; the live-site test passes a
        /// directory holding a copy with IsLiveSite switched, while the default is the test output
        /// directory.
        /// </summary>
        private static void Host(string appPath)
        {
            // The hosting environment of the site: its application path, whose Web.config Mono's System.Web reads.
            AppDomain.CurrentDomain.SetData(".appPath", appPath);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            // A signed-in request in the site's culture: SqlGenerator reads its User once the list cache is warm, and reloads the lists for it.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null))
            {
                User = new GenericPrincipal(new GenericIdentity("admin"), new string[0])
            };
            // Both the formatting culture and the UI culture of this thread are set to tr-TR, so
            // parsing, formatting and resource lookups made on it use that culture.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
        }

        /// <summary>
        /// Appends the first 8 hex digits of a new Guid, e.g. Unique("L") gives "L" plus 8
        /// lowercase hex characters. Fixtures can then share one database across tests and runs
        /// without name clashes.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // A list; with a workflow step of a role of its own that the guest user holds, the guest may add, approve and delete.
        private static ListViewModel NewList(int type = 1, bool workflow = true)
        {
            // One timestamp is used for the create and update dates, so both fields of the new
            // list are equal.
            var now = DateTime.Now;
            var list = ListManager.InsertList(new ListViewModel
            {
                Title = Unique("L"), TableName = Unique("Ds"), Type = type, IsActive = true,
                CreatedBy = Guest, CreateDate = now, UpdatedBy = Guest, UpdateDate = now
            });
            // With workflow false, the guest has no role on a workflow step of this list, which
            // the refusal test relies on.
            if (workflow)
            {
                // The role's slug is unique per call, so each list gets a role no other list's
                // workflow uses.
                var role = RoleManager.InsertRole(new RoleViewModel { Slug = Unique("r"), IsActive = true });
                UserManager.InsertUserRole(new UserRoleViewModel { UserId = Guest, RoleId = role.Id, CreateDate = now });
                // Order 1 makes this role's step the only step of the list's workflow.
                ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, RoleId = role.Id, Order = 1 });
            }
            return list;
        }

        /// <summary>
        /// Adds and approves one item in language Tr as Guest and returns its ContentId. Slug
        /// defaults to a unique value, and Value is sent only when given, as the lookup-list test
        /// does.
        /// </summary>
        private static Guid AddItem(ListViewModel list, string title, string slug = null, string value = null)
        {
            var values = new NameValueCollection { { "Title", title }, { "Slug", slug ?? Unique("s") } };
            if (value != null)
            {
                values.Add("Value", value);
            }
            // Passing the table name rather than the list id is how AddAndApproveListItem is
            // called throughout these tests.
            var result = ListManager.AddAndApproveListItem(list.TableName, null, Tr, values, Guest, null);
            // On failure, the assertion message joins all alert texts with spaces, so the reason
            // the workflow refused the item shows in the test output.
            Assert.True(result.ResultType == ResultType.Success, string.Join(" ", result.Alerts.Select(a => a.Message)));
            return result.ContentId;
        }

        /// <summary>
        /// A string query is stored as-is, so "{}" and invalid text such as "not json" can be
        /// tested. Any other object is serialized to JSON by property names, e.g. new { Lists =
        /// new[] { new { Name = "DataSource" } } } becomes {"Lists":[{"Name":"DataSource"}]}.
        /// </summary>
        private static DataSourceViewModel NewDataSource(object query, DataSourceType type = DataSourceType.Sql, string procedure = null)
        {
            return Dsm.InsertDataSource(new DataSourceViewModel
            {
                Key = Unique("k"), Query = query as string ?? JsonConvert.SerializeObject(query), DataSourceType = type, StoredProcedureName = procedure
            });
        }

        /// <summary>
        /// dataSourceOrJson is passed through unchanged; the tests hand it a view model, a key, an
        /// id or a JSonObject. The call asserts ResultCode.Success, with ResultMessage as the
        /// failure text.
        /// </summary>
        private static MDataSourceResult Run(object dataSourceOrJson, NameValueCollection values = null)
        {
            var result = Dsm.GetDataSourceResult(dataSourceOrJson, values);
            Assert.True(result.ResultCode == ResultCode.Success, result.ResultMessage);
            return result;
        }

        /// <summary>
        /// Reads the Title column of the first result table only. A row whose Title is DBNull would
        /// fail the string cast, so the queries used here select or alias a Title column.
        /// </summary>
        private static string[] Titles(MDataSourceResult result)
        {
            return result.Results[0].Rows.Cast<DataRow>().Select(r => (string)r["Title"]).ToArray();
        }

        /// <summary>
        /// Creates a stored procedure with a unique bracketed name by running CREATE PROCEDURE
        /// through Execute. parameters and body are concatenated as given, so they must form valid
        /// T-SQL.
        /// </summary>
        private static string NewProcedure(string parameters, string body)
        {
            var name = Unique("p");
            Dsm.Execute(new SqlParam { SqlString = "CREATE PROCEDURE [" + name + "] " + parameters + " AS " + body });
            return name;
        }

        // Job 1: a data source and its parameters are added, read by id, key and criteria, changed and deleted.
        [Fact]
        public void DataSourceDefinitions_AreAddedReadChangedAndDeleted()
        {
            // The query names the DataSource table itself, so the definition under test reads its
            // own table.
            var model = NewDataSource(new { Lists = new[] { new { Name = "DataSource" } } });
            Assert.True(model.Id > 0);
            Assert.Equal(model.Key, Dsm.GetDataSourceById(model.Id).Key);
            Assert.Equal(model.Id, Dsm.GetDataSourceByKey(model.Key).Id);
            Assert.Equal(model.Query, Dsm.GetDataSourceViewModelByKey(model.Key).Query);
            // GetListByCriteria takes a predicate over the stored definitions; Single also proves
            // the unique key matches exactly one row.
            Assert.Equal(model.Key, Dsm.GetListByCriteria(d => d.Key == model.Key).Single().Key);

            // Query is replaced with literal JSON, and the re-read through GetDataSourceModelById
            // checks UpdateDataSource stored it.
            model.Query = "{\"Lists\":[{\"Name\":\"DataSourceParameter\"}]}";
            Dsm.UpdateDataSource(model);
            Assert.Equal(model.Query, Dsm.GetDataSourceModelById(model.Id).Query);

            // DataType 1 and DefaultValue "a" give the parameter a value that the next lines
            // change to "b".
            var parameter = Dsm.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = model.Id, Name = "title", DataType = 1, DefaultValue = "a" });
            Assert.True(parameter.Id > 0);
            parameter.DefaultValue = "b";
            // UpdateDataSourceParameter reports the affected row count, 1 for the one parameter.
            Assert.Equal(1, Dsm.UpdateDataSourceParameter(parameter));
            Assert.Equal("b", Dsm.GetDataSourceParametersByDataSourceId(model.Id).Single().DefaultValue);
            // The second getter exposes the default through DefaultValueViewModel.Value rather
            // than the raw DefaultValue field; both must read "b".
            Assert.Equal("b", Dsm.GetDataSourceParameterByDataSourceId(model.Id).Single().DefaultValueViewModel.Value);

            // DeleteDataSourceParameter is given the data source id, not the parameter id, and
            // removes that source's one parameter.
            Assert.Equal(1, Dsm.DeleteDataSourceParameter(model.Id));
            Assert.Empty(Dsm.GetDataSourceParametersByDataSourceId(model.Id));
            Assert.Equal(1, Dsm.DeleteDataSource(model.Id));
            // After deletion, GetDataSourceById returns null rather than throwing.
            Assert.Null(Dsm.GetDataSourceById(model.Id));
        }

        // Job 2: a table's columns in order; the stored procedures and their parameters, without '@', in the site's data types.
        [Fact]
        public void ColumnsProceduresAndTheirParameters_AreDiscovered()
        {
            // The expected array fixes both the names and the column order of the DataSource
            // table.
            Assert.Equal(new[] { "Id", "Key", "Query", "DataSourceType", "StoredProcedureName" }, Dsm.GetColumnNameByTableName("DataSource"));

            // The parameter list covers each type whose mapping is checked below, plus one OUTPUT
            // parameter.
            var name = NewProcedure("@Title nvarchar(50), @Count int, @Price decimal(9,2), @Day date, @Total int OUTPUT", "SELECT @Title AS Title");
            Assert.Contains(name, Dsm.GetProcedures());
            var parameters = Dsm.GetProcedureParameters(name);
            Assert.Equal(new[] { "Title", "Count", "Price", "Day", "Total" }, parameters.Select(p => p.Name));
            // The mapped type codes expected are: nvarchar 3, int 21, decimal 19, date 9, and 21
            // again for the int OUTPUT parameter, since direction does not change the type.
            Assert.Equal(new[] { 3, 21, 19, 9, 21 }, parameters.Select(p => p.DataType));
            // Only the OUTPUT parameter is marked IsOut.
            Assert.Equal(new[] { false, false, false, false, true }, parameters.Select(p => p.IsOut));
        }

        // Job 3: one query, through the generator by data source, JSON object, id and key, and through GenerateSql.
        [Fact]
        public void GetSql_BuildsSelectsWritesAndProcedureCalls()
        {
            // A fresh list gives a list table name to join from; its columns are read from the
            // table's History form, as the SQL asserted below shows.
            var t = NewList().TableName;
            var query = new
            {
                Lists = new object[] { new { Name = t }, new { Name = "DataSource", JoinType = JoinType.Inner, On = t + ".Title = DataSource.Key" } },
                Columns = new[] { new { Name = t + ".Title" }, new { Name = "DataSource.Query" } },
                Filters = new[] { new { Column = t + ".Title", Criteria = "=", Value = "$title" } },
                Sorting = new[] { new { Column = t + ".Title", Direction = SortDirection.Asc } },
                Distinct = true
            };
            var model = NewDataSource(query);
            var values = new NameValueCollection { { "title", "x" } };
            // The same query reaches the generator four ways: as the view model, deserialized
            // JSON, the id and the key. Each must give the SQL string of the first, and
            // GenerateSql must return it as well.
            var byModel = (SqlParam)new SqlGenerator().GetSql(model, values).Entity;
            var json = JsonConvert.DeserializeObject<JSonObject>(model.Query);
            Assert.Equal(byModel.SqlString, ((SqlParam)new SqlGenerator().GetSql(json, values).Entity).SqlString);
            Assert.Equal(byModel.SqlString, ((SqlParam)new SqlGenerator().GetSql(model.Id, values).Entity).SqlString);
            Assert.Equal(byModel.SqlString, ((SqlParam)new SqlGenerator().GetSql(model.Key, values).Entity).SqlString);
            Assert.Equal(byModel.SqlString, Dsm.GenerateSql(model, values));
            var sql = byModel.SqlString;
            Assert.Contains("DISTINCT", sql);
            // The list table is replaced by its History table in the join condition, while the
            // plain DataSource table keeps its name. Both are read WITH (NOLOCK).
            Assert.Contains("INNER JOIN [DataSource] AS [DataSource] WITH (NOLOCK) ON [" + t + "History].[Title]=[DataSource].[Key]", sql);
            Assert.Contains("[" + t + "History].[Title] = @title", sql);
            // Sorting is applied to the outer [TEMP] alias, not to the source tables.
            Assert.Contains("ORDER BY  [TEMP].[Title] ASC", sql);
            // The "$title" placeholder becomes the parameter @title, bound to "x" from the values
            // collection.
            Assert.Equal("x", byModel.NameValues.Single(v => v.Name == "@title").Value);
            // Without values, the "=" filter on a missing $title is rendered as IS NULL instead of
            // a comparison.
            Assert.Contains("[" + t + "History].[Title]  IS  NULL", Dsm.GenerateSql(model.Id));

            // Count = true turns the select into a COUNT(1) query, and the Run call checks it also
            // executes.
            Assert.Contains("COUNT(1)", Dsm.GenerateSql(new JSonObject { Lists = { new List(t) }, Count = true }));
            Run(new JSonObject { Lists = { new List(t) }, Count = true });
            // "$column" in a column name is resolved from the values collection, so the selected
            // column comes from the "column" value, "Key".
            var byColumn = Dsm.GenerateSql(new JSonObject { Lists = { new List("DataSource") }, Columns = { new Column("$column", null) }, Filters = { new Filter { Column = "$column", Value = "$key" } } },
                new NameValueCollection { { "column", "Key" }, { "key", "x" } });
            // No paging is given here, and the select is capped at TOP 1000.
            Assert.Contains("SELECT  TOP 1000 [Key] AS [Key],", byColumn);
            Assert.Contains("WHERE [Key] = @column", byColumn);
            // Bracketed columns without a table are qualified with the single list, and the two
            // sorts keep their given order.
            var twoSorts = new JSonObject { Lists = { new List("DataSource") }, Sorting = { new Sorting { Column = "[Key]", Direction = SortDirection.Desc }, new Sorting { Column = "[Id]", Direction = SortDirection.Desc } } };
            Assert.Contains("ORDER BY  [DataSource].[Key] DESC, [DataSource].[Id] DESC", Dsm.GenerateSql(twoSorts));
            // PageIndex "$page" resolves to 3. With 5 items per page, rows after (3-1)*5 = 10 and
            // up to 3*5 = 15 are kept, hence PageRow >10 and <=15.
            var paged = Dsm.GenerateSql(new JSonObject { Lists = { new List(t) }, Paging = new Paging { PageIndex = "$page", PageItems = 5 } },
                new NameValueCollection { { "page", "3" } });
            Assert.Contains("PageRow >10", paged);
            Assert.Contains("PageRow <=15", paged);

            // Insert, update and delete are built only as SQL text here on DataSourceParameter;
            // the writes that run against the table are in
            // Writes_OnAPlainTable_ReportAffectedRows.
            var insert = new JSonObject { Action = ActionType.Insert, Lists = { new List("DataSourceParameter") }, Columns = { new Column("Name", null) { Value = "$name" } } };
            Assert.StartsWith("INSERT INTO DataSourceParameter([Name])", Dsm.GenerateSql(insert));
            Assert.Contains("VALUES (@name)", Dsm.GenerateSql(insert));
            var filter = new Filter { Column = "Name", Criteria = "=", Value = "$name" };
            var update = new JSonObject { Action = ActionType.Update, Lists = { new List("DataSourceParameter") }, Columns = { new Column("DefaultValue", null) { Value = "$value" } }, Filters = { filter } };
            Assert.StartsWith("UPDATE DataSourceParameter", Dsm.GenerateSql(update));
            Assert.Contains("SET [DefaultValue]=@value", Dsm.GenerateSql(update));
            var delete = new JSonObject { Action = ActionType.Delete, Lists = { new List("DataSourceParameter") }, Filters = { filter } };
            Assert.Contains("DELETE FROM DataSourceParameter", Dsm.GenerateSql(delete));
            Assert.Contains("WHERE Name", Dsm.GenerateSql(delete));

            var procedure = NewProcedure("@Name nvarchar(50)", "SELECT @Name AS Name");
            // For a stored-procedure source the query is an empty "{}"; the procedure name and the
            // stored parameters describe the call.
            var call = NewDataSource("{}", DataSourceType.StoredProcedure, procedure);
            Dsm.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = call.Id, Name = "Name", DataType = 1 });
            // For a stored procedure, GenerateSql returns just the procedure name.
            Assert.Equal(procedure, Dsm.GenerateSql(call.Id));
            // GetSql builds the call as CommandType.StoredProcedure, binding the stored parameter
            // "Name" by that name without an '@' prefix.
            var callParam = (SqlParam)new SqlGenerator().GetSql(call, new NameValueCollection { { "Name", "y" } }).Entity;
            Assert.Equal(CommandType.StoredProcedure, callParam.CommandType);
            Assert.Equal("y", callParam.NameValues.Single(v => v.Name == "Name").Value);
        }

        // Job 3, errors: no FROM list, a second FROM list without On, a query that is not JSON, an unknown key or id.
        [Fact]
        public void GetSql_ReportsItsErrors()
        {
            // The only list carries a JoinType, so there is no list to select from, giving
            // SqlGeneratorJoinNotFrom.
            var noFrom = new JSonObject { Lists = { new List("DataSource") { JoinType = JoinType.Inner, On = "DataSource.Id = DataSource.Id" } } };
            Assert.Equal(ResultCode.SqlGeneratorJoinNotFrom, new SqlGenerator().GetSql(noFrom).ResultCode);
            // The second list has neither JoinType nor On, so the generator cannot join it and
            // reports SqlGeneratorJoinOnNull.
            var noOn = new JSonObject { Lists = { new List("DataSource"), new List("DataSourceParameter") } };
            Assert.Equal(ResultCode.SqlGeneratorJoinOnNull, new SqlGenerator().GetSql(noOn).ResultCode);
            var notJson = NewDataSource("not json");
            Assert.Equal(ResultCode.FoundNotJson, new SqlGenerator().GetSql(notJson).ResultCode);
            // A string argument is looked up as a key; the unique random key matches no
            // definition.
            Assert.Equal(ResultCode.SqlGeneratorQueryNotFound, new SqlGenerator().GetSql(Unique("none")).ResultCode);
            // For an unknown id, GenerateSql returns a message text in place of SQL rather than
            // throwing.
            Assert.Equal("Veri kaynağı bulunamadı", Dsm.GenerateSql(int.MaxValue));
        }

        // Job 4: the admin site reads each item's newest version in History, a page at a time, by key, id, view model and JSON object.
        [Fact]
        public void GetDataSourceResult_ReadsTheNewestVersionsPageByPage()
        {
            var list = NewList();
            var t = list.TableName;
            // Insertion order differs from title order, so the expected pages show the sorting,
            // not the insert order.
            foreach (var title in new[] { "d", "a", "e", "c" })
            {
                AddItem(list, title + t);
            }
            var b = AddItem(list, "b" + t);
            // b's newest version becomes "b2"+t. Only that version must be read, leaving five
            // items: a, b2, c, d, e.
            var update = ListManager.UpdateAndApproveListItem(t, b, Tr, new NameValueCollection { { "Title", "b2" + t } }, Guest, null);
            Assert.True(update.ResultType == ResultType.Success, string.Join(" ", update.Alerts.Select(a => a.Message)));

            var model = NewDataSource(new
            {
                Lists = new[] { new { Name = t } }, Columns = new[] { new { Name = t + ".Title" } },
                Sorting = new[] { new { Column = "Title", Direction = SortDirection.Asc } },
                Paging = new { PageIndex = "$page", PageItems = 2 }
            });
            // A stored parameter "page" with default "1" gives calls without values the first
            // page; 21 is the code reported for int parameters.
            Dsm.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = model.Id, Name = "page", DataType = 21, DefaultValue = "1" });

            // Five items at 2 per page: page 2 holds c and d, TotalRow is 5 and TotalPage is
            // ceil(5/2) = 3.
            var second = Run(Dsm.GetDataSourceViewModelByKey(model.Key), new NameValueCollection { { "page", "2" } });
            Assert.Equal(new[] { "c" + t, "d" + t }, Titles(second));
            Assert.Equal("5", second.OutParameters["TotalRow"]);
            Assert.Equal("3", second.OutParameters["TotalPage"]);
            Assert.Equal("2", second.OutParameters["CurrentPage"]);
            // Without values the default page 1 applies, giving a and b2.
            Assert.Equal(new[] { "a" + t, "b2" + t }, Titles(Dsm.GetDataSourceResult(model.Id)));
            Assert.Equal(new[] { "c" + t, "d" + t }, Titles(Dsm.GetDataSourceResult(model.Key, new NameValueCollection { { "page", "2" } })));
            var newestFirst = new JSonObject
            {
                Lists = { new List(t) }, Columns = { new Column(t + ".Title", null) }, Paging = new Paging { PageIndex = "1", PageItems = 2 },
                Sorting = { new Sorting { Column = "Title", Direction = SortDirection.Desc }, new Sorting { Column = "Id", Direction = SortDirection.Desc } }
            };
            // Descending by Title puts e, then d, on page 1; the Id sort only breaks ties.
            Assert.Equal(new[] { "e" + t, "d" + t }, Titles(Run(newestFirst)));

            var one = Run(new JSonObject { Lists = { new List(t) }, Filters = { new Filter { Column = "ContentId", Value = "$id" } } },
                new NameValueCollection { { "id", b.ToString() } });
            Assert.Equal(new[] { "b2" + t }, Titles(one));
            // Without Paging, TotalPage is reported as "0".
            Assert.Equal("0", one.OutParameters["TotalPage"]);
            // $none has no value, and the test expects all five newest versions back.
            Assert.Equal(5, Titles(Run(new JSonObject { Lists = { new List(t) }, Filters = { new Filter { Column = "Title", Criteria = "<>", Value = "$none" } } })).Length);

            // A plain table holds no versions: its rows are read a page at a time, and whole.
            var prefix = Unique("plain");
            foreach (var suffix in new[] { "a", "b", "c" })
            {
                // Each plain row gets a key sharing the prefix, so a LIKE prefix% filter isolates
                // this test's rows.
                Dsm.InsertDataSource(new DataSourceViewModel { Key = prefix + suffix, Query = "{}" });
            }
            var byPrefix = new NameValueCollection { { "prefix", prefix + "%" } };
            // The column is aliased "Title" so the Titles helper can read DataSource keys.
            var plainPage = Run(new JSonObject
            {
                Lists = { new List("DataSource") }, Columns = { new Column("DataSource.Key", "Title") }, Filters = { new Filter { Column = "Key", Criteria = "LIKE", Value = "$prefix" } },
                Sorting = { new Sorting { Column = "[Key]", Direction = SortDirection.Desc } }, Paging = new Paging { PageIndex = "1", PageItems = 2 }
            }, byPrefix);
            // Descending by key, page 1 of size 2 gives c then b; TotalRow still counts all 3
            // matches.
            Assert.Equal(new[] { prefix + "c", prefix + "b" }, Titles(plainPage));
            Assert.Equal("3", plainPage.OutParameters["TotalRow"]);
            var plainAll = new JSonObject { Lists = { new List("DataSource") }, Columns = { new Column("DataSource.Key", "Title") }, Filters = { new Filter { Column = "Key", Criteria = "LIKE", Value = "$prefix" } } };
            // Without sorting, row order is not fixed, so the keys are sorted before comparing.
            Assert.Equal(new[] { prefix + "a", prefix + "b", prefix + "c" }, Titles(Run(plainAll, byPrefix)).OrderBy(k => k));
        }

        // Job 4: a live site (a second host, IsLiveSite=true) reads the published version from the live table; the admin site, the newer draft.
        [Fact]
        public void GetDataSourceResult_OnTheLiveSiteReadsThePublishedVersion()
        {
            var list = NewList();
            // The approved item "live" is the published version that the live site must read.
            var id = AddItem(list, "live");
            // The item is taken over for editing by Guest before UpdateListItem, which, unlike
            // UpdateAndApproveListItem, leaves the change unapproved.
            TaskManager.TakeOver(list.Id, id, Guest, TaskType.Edit);
            var draft = ListManager.UpdateListItem(list.Id, id, Tr, new NameValueCollection { { "Title", "draft" } }, UserManager.GetUserByUserId(Guest), null);
            Assert.True(draft.ResultType == ResultType.Success, string.Join(" ", draft.Alerts.Select(a => a.Message)));
            var key = NewDataSource(new { Lists = new[] { new { Name = list.TableName } }, Columns = new[] { new { Name = list.TableName + ".Title" } } }).Key;
            // The admin-site read, in this domain, returns the unapproved "draft".
            Assert.Equal(new[] { "draft" }, Titles(Dsm.GetDataSourceResult(key)));

            var site = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Unique("live"))).FullName;
            var config = Path.Combine(site, "Web.config");
            // The copied Web.config differs only in IsLiveSite, so the second domain differs from
            // this one only in that setting.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.config"))
                .Replace("\"IsLiveSite\" value=\"false\"", "\"IsLiveSite\" value=\"true\""));
            // A separate AppDomain gets its own configuration file and its own statics, so the
            // live setting does not leak into this domain.
            var live = AppDomain.CreateDomain("live", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The key crosses into the domain as domain data, because the static callback
                // takes no arguments.
                live.SetData("key", key);
                live.DoCallBack(ReadAsLiveSite);
                // The titles come back as a string array stored in the live domain's data.
                Assert.Equal(new[] { "live" }, (string[])live.GetData("titles"));
            }
            finally
            {
                // The domain is unloaded before its directory is deleted, so its files are deleted
                // only after it is gone.
                AppDomain.Unload(live);
                Directory.Delete(site, true);
            }
        }

        // In the live site's domain: its application path is the directory of its Web.config.
        private static void ReadAsLiveSite()
        {
            var domain = AppDomain.CurrentDomain;
            // Host runs again here because HttpContext, culture and hosting data set in the first
            // domain do not exist in this one.
            Host(Path.GetDirectoryName(domain.SetupInformation.ConfigurationFile));
            domain.SetData("titles", Titles(Dsm.GetDataSourceResult((string)domain.GetData("key"))));
        }

        // Job 4: the first table as JSON (files as mime*base64), CSV (without files) and gzipped XML, here from a stored procedure.
        [Fact]
        public void Outputs_WriteTheFirstTableAsJsonCsvAndExcel()
        {
            // The procedure returns a text column and a varbinary column, to show the file column
            // in JSON and its absence from CSV.
            var procedure = NewProcedure("@Name nvarchar(50)", "SELECT @Name AS Name, CAST(0x89504E470D0A1A0A AS varbinary(8)) AS Logo");
            var model = NewDataSource("{}", DataSourceType.StoredProcedure, procedure);
            // The stored parameter Name lets the values collection reach the procedure.
            Dsm.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = model.Id, Name = "Name", DataType = 1 });
            var values = new NameValueCollection { { "Name", "Ayşe" } };

            var json = Dsm.OutputAsJson(model, values, false, "yyyy-MM-dd");
            Assert.True(json.ResultType == ResultType.Success, (string)json.Text);
            // The binary column is written as a mime type and base64 text joined by '*', as the
            // expected string shows.
            Assert.Equal("[{\"Name\":\"Ayşe\",\"Logo\":\"image/png*iVBORw0KGgo=\"}]", (string)json.Entity);

            // Line endings are normalised, so only the content and '\n' separators are compared.
            Assert.Equal("Name\nAyşe\n", Dsm.OutputAsCsv(model.Key, ";", values).Replace("\r", ""));
            var noLogo = NewDataSource("{}", DataSourceType.StoredProcedure, NewProcedure("@Name nvarchar(50)", "SELECT CAST(NULL AS varbinary(8)) AS Logo, @Name AS Name"));
            Dsm.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = noLogo.Id, Name = "Name", DataType = 1 });
            // With the binary column first and NULL, it is still left out. A value containing the
            // ';' separator and quotes is quoted with its quotes doubled: Ayşe; "A" becomes "Ayşe;
            // ""A""".
            Assert.Equal("Name\n\"Ayşe; \"\"A\"\"\"\n", Dsm.OutputAsCsv(noLogo.Key, ";", new NameValueCollection { { "Name", "Ayşe; \"A\"" } }).Replace("\r", ""));

            var table = new DataTable();
            // OutputAsExcel returns gzip-compressed bytes that decompress to XML DataTable.ReadXml
            // can load.
            using (var gzip = new GZipStream(new MemoryStream(Dsm.OutputAsExcel(model.Key, values)), CompressionMode.Decompress))
            {
                table.ReadXml(gzip);
            }
            Assert.Equal("Ayşe", table.Rows[0]["Name"]);
        }

        // Job 4: {{slug}} in a list marked ContainsVariable becomes the Value of that slug in a lookup list.
        [Fact]
        public void Select_ReplacesSlugsOfLookupListsInListsThatContainVariables()
        {
            // List type 3 is used as the lookup list that holds slug-to-Value pairs.
            var lookup = NewList(3);
            var slug = Unique("v");
            AddItem(lookup, "Dünya", slug, "World");
            var list = NewList();
            // ContainsVariable must be saved through UpdateList before the item is added, so the
            // flag is stored with the list.
            list.ContainsVariable = true;
            ListManager.UpdateList(list);
            // The first placeholder names the lookup slug; the second names a slug that does not
            // exist.
            AddItem(list, "Hello {{" + slug + "}} {{" + slug + "x}}");

            var result = Run(new JSonObject { Lists = { new List(list.TableName) }, Columns = { new Column(list.TableName + ".Title", null) } });
            // The known slug is replaced by its Value "World", and the unknown one is left as its
            // lowercased slug text without braces.
            Assert.Equal(new[] { "Hello World " + slug.ToLower() + "x" }, Titles(result));
        }

        // Job 5: Insert, Update and Delete on a plain table report the affected rows; Execute and ToDataTable run a statement.
        [Fact]
        public void Writes_OnAPlainTable_ReportAffectedRows()
        {
            var owner = NewDataSource("{}");
            var name = Unique("n");
            // One values collection serves insert, update and delete: ds ties the row to its
            // owner, name identifies it, and value is the new DefaultValue.
            var values = new NameValueCollection { { "ds", owner.Id.ToString() }, { "name", name }, { "value", "z" } };
            var filter = new Filter { Column = "Name", Criteria = "=", Value = "$name" };
            var insert = new JSonObject
            {
                Action = ActionType.Insert, Lists = { new List("DataSourceParameter") },
                Columns = { new Column("DataSourceId", null) { Value = "$ds" }, new Column("Name", null) { Value = "$name" }, new Column("DataType", null) { Value = "1" },
                    new Column("IsOut", null) { Value = "0" }, new Column("LookupListId", null) { Value = "0" } }
            };
            // On a plain table an insert reports AffectedRow as text; "1" means one row.
            Assert.Equal("1", Run(insert, values).OutParameters["AffectedRow"]);
            Assert.Equal(name, Dsm.GetDataSourceParametersByDataSourceId(owner.Id).Single().Name);

            var update = new JSonObject { Action = ActionType.Update, Lists = { new List("DataSourceParameter") }, Columns = { new Column("DefaultValue", null) { Value = "$value" } }, Filters = { filter } };
            Assert.Equal("1", Run(update, values).OutParameters["AffectedRow"]);
            var read = new SqlParam { SqlString = "SELECT [DefaultValue] FROM [DataSourceParameter] WHERE [DataSourceId] = @ds" };
            read.NameValues.Add(new NameValue("@ds", owner.Id.ToString()));
            Assert.Equal("z", Dsm.ToDataTable(read).Rows[0]["DefaultValue"]);
            // ToDataTable lets the database error through as a SqlException whose message names
            // the bad column.
            Assert.Contains("NoSuchColumn", Assert.Throws<SqlException>(() => Dsm.ToDataTable(new SqlParam { SqlString = "SELECT [NoSuchColumn] FROM [DataSourceParameter]" })).Message);

            var delete = new JSonObject { Action = ActionType.Delete, Lists = { new List("DataSourceParameter") }, Filters = { filter } };
            Assert.Equal("1", Run(delete, values).OutParameters["AffectedRow"]);
            Assert.Empty(Dsm.GetDataSourceParametersByDataSourceId(owner.Id));
            // NameValues is the same collection as read's, so @ds is bound again. The row was
            // already deleted, so Execute reports 0.
            var none = new SqlParam { SqlString = "DELETE FROM [DataSourceParameter] WHERE [DataSourceId] = @ds", NameValues = read.NameValues };
            Assert.Equal(0, Dsm.Execute(none));
        }

        // Job 5: on a list table the items are added, changed and deleted through the workflow, as the JSON's user or the guest.
        [Fact]
        public void Writes_OnAListTable_GoThroughTheWorkflow()
        {
            var list = NewList();
            var t = list.TableName;
            var insert = new JSonObject
            {
                Action = ActionType.Insert, Lists = { new List(t) }, User = "$user",
                Columns = { new Column("Title", null) { Value = "$title" }, new Column("Slug", null) { Value = Unique("s") } }
            };
            // "$user" resolves to Guest, the user the list's workflow allows to add.
            var added = Run(insert, new NameValueCollection { { "title", "first" }, { "user", Guest.ToString() } }).OutParameters;
            var id = Guid.Parse(added["ContentId"]);
            // A list-table insert reports both the new ContentId and a positive InsertId.
            Assert.True(int.Parse(added["InsertId"]) > 0);
            Assert.Equal(DateTime.Today, DateTime.Parse(ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, id, Tr)["CreateDate"]).Date);
            var byId = new NameValueCollection { { "id", id.ToString() }, { "title", "second" } };
            var filter = new Filter { Column = "ContentId", Criteria = "=", Value = "$id" };
            var select = new JSonObject { Lists = { new List(t) }, Filters = { filter } };
            Assert.Equal(new[] { "first" }, Titles(Run(select, byId)));

            var update = new JSonObject { Action = ActionType.Update, Lists = { new List(t) }, Columns = { new Column("Title", null) { Value = "$title" } }, Filters = { filter } };
            Assert.Equal("1", Run(update, byId).OutParameters["AffectedRow"]);
            Assert.Equal(new[] { "second" }, Titles(Run(new JSonObject { Lists = { new List(t) }, Filters = { filter } }, byId)));
            var slug = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, id, Tr)["Slug"];
            // The En version reuses the Tr item's slug, so a filter on that slug matches two rows.
            var english = ListManager.AddAndApproveListItem(t, null, En, new NameValueCollection { { "Title", "third" }, { "Slug", slug } }, Guest, null).ContentId;
            var bySlug = new JSonObject
            {
                Action = ActionType.Update, Lists = { new List(t) }, Columns = { new Column("Slug", null) { Value = "$slug" } },
                Filters = { new Filter { Column = "Slug", Criteria = "=", Value = "$old" } }
            };
            var newSlug = Unique("s");
            // Both language rows carry the old slug, so AffectedRow is "2" and both get the new
            // one.
            Assert.Equal("2", Run(bySlug, new NameValueCollection { { "old", slug }, { "slug", newSlug } }).OutParameters["AffectedRow"]);
            var turkishItem = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, id, Tr);
            var englishItem = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, english, En);
            Assert.Equal(new[] { "second", newSlug, "third", newSlug }, new[] { turkishItem["Title"], turkishItem["Slug"], englishItem["Title"], englishItem["Slug"] });

            Run(new JSonObject { Action = ActionType.Delete, Lists = { new List(t) }, Filters = { filter } }, byId);
            // A list-table delete marks the content IsDeleted rather than removing it.
            Assert.True(ListManager.GetContentById(id).IsDeleted);
        }

        // Job 5: without a workflow step for the user's roles, the list refuses the item and the result says why.
        [Fact]
        public void Writes_OnAListWithoutWorkflowForTheUser_Fail()
        {
            var list = NewList(workflow: false);
            var insert = new JSonObject { Action = ActionType.Insert, Lists = { new List(list.TableName) }, Columns = { new Column("Title", null) { Value = "x" } } };
            // Without User in the JSON the write is made as the guest, who holds no role on a
            // workflow step of this list.
            var result = Dsm.GetDataSourceResult(insert);
            Assert.Equal(ResultCode.Failure, result.ResultCode);
            // The workflow's refusal text is passed on in ResultMessage.
            Assert.Contains("WorkFlow tanımında bu task için yetkiniz bulunmamaktadır.", result.ResultMessage);
        }
    }
}
