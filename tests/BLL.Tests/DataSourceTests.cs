using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Web;
using BLL.DataSourceManager;
using MCMS.Common;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Models.Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Dsm = BLL.DataSourceManager.DataSourceManager;

namespace BLL.Tests
{
    public class DataSourceTests
    {
        private static readonly Guid Guest = new Guid("22222222-2222-2222-2222-222222222222");
        private static readonly Guid Tr = new Guid("11111111-1111-1111-1111-111111111111");

        public DataSourceTests()
        {
            // The hosting environment of the site: its application path, whose Web.config Mono's System.Web reads.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            // The request: SqlGenerator reads its User once the list cache is warm.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null))
            {
                User = new GenericPrincipal(new GenericIdentity(""), new string[0])
            };
        }

        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // A list; with a workflow step of a role of its own that the guest user holds, the guest may add, approve and delete.
        private static ListViewModel NewList(int type = 1, bool workflow = true)
        {
            var now = DateTime.Now;
            var list = ListManager.InsertList(new ListViewModel
            {
                Title = Unique("L"), TableName = Unique("Ds"), Type = type, IsActive = true,
                CreatedBy = Guest, CreateDate = now, UpdatedBy = Guest, UpdateDate = now
            });
            if (workflow)
            {
                var role = RoleManager.InsertRole(new RoleViewModel { Slug = Unique("r"), IsActive = true });
                UserManager.InsertUserRole(new UserRoleViewModel { UserId = Guest, RoleId = role.Id, CreateDate = now });
                ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, RoleId = role.Id, Order = 1 });
            }
            return list;
        }

        private static Guid AddItem(ListViewModel list, string title, string slug = null, string value = null)
        {
            var values = new NameValueCollection { { "Title", title }, { "Slug", slug ?? Unique("s") } };
            if (value != null)
            {
                values.Add("Value", value);
            }
            var result = ListManager.AddAndApproveListItem(list.TableName, null, Tr, values, Guest, null);
            Assert.True(result.ResultType == ResultType.Success, string.Join(" ", result.Alerts.Select(a => a.Message)));
            return result.ContentId;
        }

        private static DataSourceViewModel NewDataSource(object query, DataSourceType type = DataSourceType.Sql, string procedure = null)
        {
            return Dsm.InsertDataSource(new DataSourceViewModel
            {
                Key = Unique("k"), Query = query as string ?? JsonConvert.SerializeObject(query), DataSourceType = type, StoredProcedureName = procedure
            });
        }

        private static MDataSourceResult Run(object dataSourceOrJson, NameValueCollection values = null)
        {
            var result = Dsm.GetDataSourceResult(dataSourceOrJson, values);
            Assert.True(result.ResultCode == ResultCode.Success, result.ResultMessage);
            return result;
        }

        private static string[] Titles(MDataSourceResult result)
        {
            return result.Results[0].Rows.Cast<DataRow>().Select(r => (string)r["Title"]).ToArray();
        }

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
            var model = NewDataSource(new { Lists = new[] { new { Name = "DataSource" } } });
            Assert.True(model.Id > 0);
            Assert.Equal(model.Key, Dsm.GetDataSourceById(model.Id).Key);
            Assert.Equal(model.Id, Dsm.GetDataSourceByKey(model.Key).Id);
            Assert.Equal(model.Query, Dsm.GetDataSourceViewModelByKey(model.Key).Query);
            Assert.Equal(model.Key, Dsm.GetListByCriteria(d => d.Key == model.Key).Single().Key);

            model.Query = "{\"Lists\":[{\"Name\":\"DataSourceParameter\"}]}";
            Dsm.UpdateDataSource(model);
            Assert.Equal(model.Query, Dsm.GetDataSourceModelById(model.Id).Query);

            var parameter = Dsm.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = model.Id, Name = "title", DataType = 1, DefaultValue = "a" });
            Assert.True(parameter.Id > 0);
            parameter.DefaultValue = "b";
            Assert.Equal(1, Dsm.UpdateDataSourceParameter(parameter));
            Assert.Equal("b", Dsm.GetDataSourceParametersByDataSourceId(model.Id).Single().DefaultValue);
            Assert.Equal("b", Dsm.GetDataSourceParameterByDataSourceId(model.Id).Single().DefaultValueViewModel.Value);

            Assert.Equal(1, Dsm.DeleteDataSourceParameter(model.Id));
            Assert.Empty(Dsm.GetDataSourceParametersByDataSourceId(model.Id));
            Assert.Equal(1, Dsm.DeleteDataSource(model.Id));
            Assert.Null(Dsm.GetDataSourceById(model.Id));
        }

        // Job 2: a table's columns in order; the stored procedures and their parameters, without '@', in the site's data types.
        [Fact]
        public void ColumnsProceduresAndTheirParameters_AreDiscovered()
        {
            Assert.Equal(new[] { "Id", "Key", "Query", "DataSourceType", "StoredProcedureName" }, Dsm.GetColumnNameByTableName("DataSource"));

            var name = NewProcedure("@Title nvarchar(50), @Count int, @Price decimal(9,2), @Day date", "SELECT @Title AS Title");
            Assert.Contains(name, Dsm.GetProcedures());
            var parameters = Dsm.GetProcedureParameters(name);
            Assert.Equal(new[] { "Title", "Count", "Price", "Day" }, parameters.Select(p => p.Name));
            Assert.Equal(new[] { 3, 21, 19, 9 }, parameters.Select(p => p.DataType));
        }
    }
}
