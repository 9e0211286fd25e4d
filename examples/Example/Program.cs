// The library's short example: a host doing its part (App.config, HttpContext.Current for a request) and then
// calling the managers: log on, a role and a user, a list with a one-step workflow, an item added and published,
// and the item read back through a data source as JSON. Start the SQL Server stand-in first (README).
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web;
using BLL;
using BLL.DataSourceManager;
using MCMS.Common;
using MCMS.Common.Models.ViewModels;

namespace Example
{
    public static class Program
    {
        public static int Main()
        {
            // The host's part: the site's hosting environment (its application path, whose Web.config Mono's
            // System.Web reads) and a request, as ASP.NET sets it, by an anonymous visitor, in the site's culture.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 6);

            var role = RoleManager.InsertRole(new RoleViewModel { Slug = "editor-" + suffix, IsActive = true });
            var user = UserManager.Insert(new UserViewModel { Slug = "editor-" + suffix, Password = "secret", IsActive = true });
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = role.Id, CreateDate = DateTime.Now });
            var account = UserManager.LogOn(user.Slug, "secret");
            Console.WriteLine("logged on: {0} ({1}), roles: {2}", account.User.Slug, account.Status, account.UserRoleSites.Count);

            var list = ListManager.InsertList(new ListViewModel
            {
                Title = "Haberler", TableName = "News" + suffix, Type = 1, IsActive = true,
                CreatedBy = user.Id, UpdatedBy = user.Id, CreateDate = DateTime.Now
            });
            ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, RoleId = role.Id, Order = 1, Title = "Yayın" });
            Console.WriteLine("list: {0} (id {1}) with a one-step workflow", list.TableName, list.Id);

            var values = new NameValueCollection { { "Title", "Yeni Ürün Çıktı!" } };
            var inserted = ListManager.AddAndApproveListItem(list.TableName, null, SettingContext.Current.DefaultSiteLanguageId, values, user.Id, null);
            Console.WriteLine("add and publish: {0}, content {1}", inserted.ResultType, inserted.ContentId);
            foreach (var alert in inserted.Alerts)
            {
                Console.WriteLine("  " + alert.Message);
            }

            var dataSource = DataSourceManager.InsertDataSource(new DataSourceViewModel
            {
                Key = "news-" + suffix,
                DataSourceType = global::Models.Enum.DataSourceType.Sql,
                Query = "{\"Lists\":[{\"Name\":\"" + list.TableName + "\"}],\"Columns\":[{\"Name\":\"Title\"},{\"Name\":\"Slug\"}]}"
            });
            var json = DataSourceManager.OutputAsJson(dataSource, new NameValueCollection(), true, "yyyy-MM-dd HH:mm");
            Console.WriteLine("data source '{0}' as JSON ({1}):", dataSource.Key, json.ResultType);
            Console.WriteLine(json.Entity ?? json.Text);
            return inserted.ResultType == MCMS.Common.Result.ResultType.Success ? 0 : 1;
        }
    }
}
