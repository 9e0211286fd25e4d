using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using BLL;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Xunit;

namespace BLL.Tests
{
    // Lists, columns, relations, permissions and workflows; list items through the workflow; tasks.
    public class ListWorkflowTests
    {
        private static readonly Guid Tr = new Guid("11111111-1111-1111-1111-111111111111");

        private static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // A user holding a new role of its own.
        private static UserViewModel NewUser(out Guid roleId)
        {
            var role = RoleManager.InsertRole(new RoleViewModel { Slug = NewName("r"), IsActive = true });
            var user = UserManager.Insert(new UserViewModel { Slug = NewName("u"), IsActive = true });
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = role.Id, CreateDate = DateTime.Now });
            roleId = role.Id;
            return user;
        }

        private static ListViewModel NewList(Guid userId, int type = 1)
        {
            var name = NewName("L");
            return ListManager.InsertList(new ListViewModel
            {
                Title = name, TableName = name, Type = type, IsActive = true, CreatedBy = userId, UpdatedBy = userId, CreateDate = DateTime.Now
            });
        }

        private static ListWorkflowViewModel AddStep(int listId, Guid roleId, int order)
        {
            return ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = listId, RoleId = roleId, Order = order, Title = "Adım " + order });
        }

        // A list with a one-step workflow held by a new user's role.
        private static ListViewModel NewWorkflowList(out UserViewModel user, int type = 1)
        {
            Guid roleId;
            user = NewUser(out roleId);
            var list = NewList(user.Id, type);
            AddStep(list.Id, roleId, 1);
            return list;
        }

        private static NameValueCollection Values(string title)
        {
            return new NameValueCollection { { "Title", title } };
        }

        private static void AssertSuccess(ResultType type, List<Alert> alerts)
        {
            Assert.True(type == ResultType.Success, string.Join(" | ", alerts.Select(a => a.Message)));
        }

        [Fact]
        public void InsertList_CreatesTablesSystemColumnsAndRelations()
        {
            Guid roleId;
            var user = NewUser(out roleId);

            var list = NewList(user.Id, 3);

            Assert.True(list.Id > 0);
            var columns = ListManager.GetListColumnsByListId(list.Id).Select(c => c.FieldName).ToList();
            Assert.Equal(new[] { "Id", "ContentId", "SiteLanguageId", "Title", "Slug", "CreatedBy", "CreateDate", "UpdatedBy", "UpdateDate", "Value" }.OrderBy(n => n), columns.OrderBy(n => n));
            var relations = ListManager.GetListRelationByListId(list.Id);
            Assert.Equal(new[] { "CreatedBy:User", "SiteLanguageId:SiteLanguage", "UpdatedBy:User" },
                relations.Select(r => r.ListColumnName + ":" + r.RelatedListTableName).OrderBy(n => n));
            Assert.Equal(0, ListManager.GetListItemCountByListId(list.Id, new Dictionary<string, object>(), -1, "tr"));
        }

        [Fact]
        public void InsertListItem_AddsDraftWithDefaultsAndASecondLanguage()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var other = Guid.NewGuid();

            var first = ListManager.InsertListItem(list.Id, null, Tr, Values("Merhaba Dünya"), user, null);
            AssertSuccess(first.ResultType, first.Alerts);
            var second = ListManager.InsertListItem(list.Id, first.ContentId, other, Values("Hello World"), user, null);
            AssertSuccess(second.ResultType, second.Alerts);

            var tr = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, first.ContentId, Tr);
            var en = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, first.ContentId, other);
            Assert.Equal("merhaba-dunya", tr["Slug"]);
            Assert.Equal("hello-world", en["Slug"]);
            Assert.Equal(user.Id.ToString(), tr["CreatedBy"], StringComparer.OrdinalIgnoreCase);
            Assert.Equal(tr["BundleGuid"], en["BundleGuid"]);
            var content = ListManager.GetContentById(first.ContentId);
            Assert.False(content.IsLive);
            var task = TaskManager.GetTaskById(content.TaskId.Value);
            Assert.Equal(user.Id, task.AssignedTo);
            Assert.Equal(ListManager.GetFirstWorkflow(list.Id).Id, task.WfId);
        }
    }
}
