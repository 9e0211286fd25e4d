/*
 * Integration tests that drive the list, user, role and task managers against live storage, with
 * no mocks. Each test builds its own roles, users and lists under random names, so runs never
 * share rows. The usual chain is NewUser, then NewList, then AddStep, which gives a list with a
 * workflow that the new user may start. AddColumn and AddAndApprove then fill it. Tests end by
 * checking content flags (IsLive, TaskId, IsDeleted), task holders and statuses, live rows,
 * version rows and admin-grid output. Turkish culture is set for every test because slugs and
 * decimal input are read under it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>
        /// Site-language id passed to every insert and read. ListItemDetails expects it to resolve
        /// to the language whose slug is "tr".
        /// </summary>
        private static readonly Guid Tr = new Guid("11111111-1111-1111-1111-111111111111");

        // The site's culture, in which its requests run.
        public ListWorkflowTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test on the
            // thread that runs it. Under tr-TR a comma is the decimal separator, which is why
            // AdminGrid can post a price as "1500,50".
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
        }

        private static string NewName(string prefix)
        {
            // Takes the first 8 of the 32 hex digits of a fresh Guid, so "L" gives names like "L"
            // plus eight hex characters. Tables, roles and user slugs from repeated runs then do
            // not clash.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        // A user holding a new role of its own.
        private static UserViewModel NewUser(out Guid roleId)
        {
            // The role is made first so its Id exists when the user-role link is written. That
            // link is what RoleOf and the workflow role checks read later.
            var role = RoleManager.InsertRole(new RoleViewModel { Slug = NewName("r"), IsActive = true });
            var user = UserManager.Insert(new UserViewModel { Slug = NewName("u"), IsActive = true });
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = role.Id, CreateDate = DateTime.Now });
            roleId = role.Id;
            return user;
        }

        private static ListViewModel NewList(Guid userId, int type = 1)
        {
            var name = NewName("L");
            // Title and TableName get the same random name. The name-based calls
            // (GetListByListName, AddAndApproveListItem, UpdateAndApproveListItem) take TableName.
            // InsertList_CreatesTables shows that type 3 adds a Value column beyond the system
            // columns.
            return ListManager.InsertList(new ListViewModel
            {
                Title = name, TableName = name, Type = type, IsActive = true, CreatedBy = userId, UpdatedBy = userId, CreateDate = DateTime.Now
            });
        }

        private static ListWorkflowViewModel AddStep(int listId, Guid roleId, int order)
        {
            // Order sets where the step falls in the workflow, not the insert sequence. The "Adım
            // N" title is what the history assertion in ListItemDetails matches.
            return ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = listId, RoleId = roleId, Order = order, Title = "Adım " + order });
        }

        // A list with a one-step workflow held by a new user's role.
        private static ListViewModel NewWorkflowList(out UserViewModel user, int type = 1)
        {
            Guid roleId;
            // The only step, Order 1, belongs to the user's own role. That user passes the
            // first-step role check, and an approval at that step is already the last one, so it
            // publishes at once.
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
            // The alert messages are joined into the assertion text, so a failing call shows the
            // manager's own reasons.
            Assert.True(type == ResultType.Success, string.Join(" | ", alerts.Select(a => a.Message)));
        }

        private static Guid RoleOf(UserViewModel user)
        {
            // First() throws if the user has no role. Users from NewUser and NewUserInRole hold
            // exactly one, so this returns that role.
            return UserManager.GetUserRolesByUserId(user.Id).First().RoleId;
        }

        // A second user holding the given role.
        private static UserViewModel NewUserInRole(Guid roleId)
        {
            // Unlike NewUser, no role is created here. The user shares an existing role, which is
            // how tests get a colleague who passes the same workflow checks.
            var user = UserManager.Insert(new UserViewModel { Slug = NewName("u"), IsActive = true });
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = roleId, CreateDate = DateTime.Now });
            return user;
        }

        private static ListColumnViewModel AddColumn(ListViewModel list, string fieldName, int type, bool multiLanguage = true, bool required = false, bool storedInDb = false)
        {
            // RowState "Added" makes UpdateListColumns create the column. The same call with
            // "Modified" renames or changes one. IsMultiLanguage false gives one value shared by
            // all languages, as InsertListItem_AddsDraft shows for "Code".
            ListManager.UpdateListColumns(new List<ListColumnViewModel>
            {
                new ListColumnViewModel
                {
                    RowState = ColumnState.Added.ToString(), ListId = list.Id, FieldName = fieldName, Title = fieldName, Type = type, IsMultiLanguage = multiLanguage,
                    IsRequired = required, IsStoredInDb = storedInDb, IsGrid = true, SortOrder = 10, CreatedBy = list.CreatedBy, CreateDate = DateTime.Now, UpdatedBy = list.CreatedBy, UpdateDate = DateTime.Now
                }
            });
            // The column is read back by table and field name to get its stored Id. Tests build
            // the "Field_{Id}" grid keys and the "Filter{Id}" keys from that Id.
            return ListManager.GetListColumnByListNameFieldName(list.TableName, fieldName);
        }

        private static Guid AddAndApprove(ListViewModel list, UserViewModel user, string title)
        {
            // A null content id asks for a new item, and null means no uploaded files. The
            // returned ContentId identifies the item across every language and version.
            var result = ListManager.AddAndApproveListItem(list.TableName, null, Tr, Values(title), user.Id, null);
            AssertSuccess(result.ResultType, result.Alerts);
            return result.ContentId;
        }

        /// <summary>
        /// A posted file built from a byte array. Only length, name and stream are overridden, so
        /// other members keep the base-class behaviour.
        /// </summary>
        private class PostedFile : HttpPostedFileBase
        {
            private readonly byte[] _data;
            private readonly string _fileName;
            private readonly Stream _stream;

            public PostedFile(string fileName, byte[] data)
            {
                _fileName = fileName;
                _data = data;
                // The stream is made once and the same instance is returned on every read. A
                // second reader therefore starts where the first one stopped.
                _stream = new MemoryStream(data);
            }

            public override int ContentLength { get { return _data.Length; } }
            public override string FileName { get { return _fileName; } }
            public override Stream InputStream { get { return _stream; } }
        }

        // The files of a request, as ASP.NET hands them in.
        private class PostedFiles : HttpFileCollectionBase
        {
            /// <summary>
            /// Keyed by column field name. The managers look up an upload under the field name of
            /// each file column.
            /// </summary>
            private readonly Dictionary<string, HttpPostedFileBase> _files = new Dictionary<string, HttpPostedFileBase>();

            public PostedFiles(string key, HttpPostedFileBase file)
            {
                _files[key] = file;
            }

            public override int Count { get { return _files.Count; } }

            public override HttpPostedFileBase this[string name]
            {
                get
                {
                    HttpPostedFileBase file;
                    // Unknown names give null rather than an exception. A file column with no
                    // upload in this request therefore reads as "no file", as for "Page" in the
                    // update test.
                    return _files.TryGetValue(name, out file) ? file : null;
                }
            }
        }

        /// <summary>
        /// A type 3 list must come with exactly these ten columns, relations from CreatedBy and
        /// UpdatedBy to User and from SiteLanguageId to SiteLanguage, and no items. Both sides are
        /// sorted so only the sets are compared.
        /// </summary>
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

        /// <summary>
        /// Name and filter lookups, update round-trips and paging. Paging must return only lists
        /// whose permission row for one of the user's roles has AllowRead.
        /// </summary>
        [Fact]
        public void Lists_AreFoundUpdatedAndPagedByTheUsersPermissions()
        {
            Guid roleId;
            var user = NewUser(out roleId);
            var list = NewList(user.Id);
            var unreadable = NewList(user.Id);

            Assert.Equal(list.Id, ListManager.GetListByListName(list.TableName).Id);
            Assert.Null(ListManager.GetListByListName(NewName("none")));
            // The filter is given a lower-cased TableName and must still match, so the filter does
            // not depend on case.
            Assert.Equal(list.Id, ListManager.GetListByFilter(list.TableName.ToLower(), null).Single().Id);
            Assert.Contains(ListManager.GetAllList(), l => l.Id == list.Id);
            list.Title = "Haberler";
            Assert.Equal("Haberler", ListManager.UpdateList(list).Title);
            Assert.Equal("Haberler", ListManager.GetListById(list.Id).Title);

            ListManager.InsertListPermission(new ListPermissionViewModel { ListId = list.Id, RoleId = roleId, AllowRead = true });
            // This permission row leaves AllowRead unset. It keeps the second list out of the
            // paged result, which must hold the readable list alone.
            ListManager.InsertListPermission(new ListPermissionViewModel { ListId = unreadable.Id, RoleId = roleId });
            var paged = ListManager.GetPagedListByFilter(null, null, 0, 10, user.Id);
            Assert.Equal(new[] { list.Id }, paged.Select(l => l.Id));
        }

        /// <summary>
        /// Renaming a column must rename its physical field too. An insert keyed "Abstract" has to
        /// land in the column first created as "Summary".
        /// </summary>
        [Fact]
        public void UpdateListColumns_AddsAndRenamesThePhysicalColumn()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);

            var column = AddColumn(list, "Summary", 8);

            Assert.Equal(column.Id, ListManager.GetListColumnByListIdByTypeId(list.Id, 8).Single().Id);
            Assert.Equal("Summary", ListManager.GetListColumnById(column.Id).FieldName);
            var edited = ListManager.GetListColumnsByListId(list.Id).Single(c => c.Id == column.Id);
            Assert.Equal(typeof(string), edited.ColumnDataType);
            // Type 8 maps to string in the data-type table. This is the type ColumnDataType
            // reports for the new column.
            Assert.Contains(DataSourceManager.DataSourceManager.GetDataTypes(), t => t.DataType == 8 && t.Type == typeof(string));
            edited.RowState = ColumnState.Modified.ToString();
            edited.FieldName = "Abstract";
            Assert.True(ListManager.UpdateListColumns(new List<ListColumnViewModel> { edited }));

            var values = Values("Başlık");
            values["Abstract"] = "Kısa özet";
            var result = ListManager.InsertListItem(list.Id, null, Tr, values, user, null);
            AssertSuccess(result.ResultType, result.Alerts);
            // Reading the value back under the new name proves the stored field was renamed, not
            // only its metadata.
            Assert.Equal("Kısa özet", ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, result.ContentId, Tr)["Abstract"]);
        }

        /// <summary>
        /// A lookup column stores the related item's ContentId as text. The admin grid must show
        /// the related item's Title in its place.
        /// </summary>
        [Fact]
        public void ListRelation_ShowsTheLookupTitleInTheGridUntilDeleted()
        {
            UserViewModel user;
            var lookup = NewWorkflowList(out user, 3);
            // The lookup item is approved, and so live, before it is referenced. Its ContentId is
            // then posted as the Color value.
            var red = AddAndApprove(lookup, user, "Kırmızı");
            var list = NewList(user.Id);
            AddStep(list.Id, RoleOf(user), 1);
            var color = AddColumn(list, "Color", 1);
            var relation = ListManager.InsertListRelation(new ListRelationViewModel { ListId = list.Id, ListColumnId = color.Id, RelatedListId = lookup.Id });
            var values = Values("Araba");
            values["Color"] = red.ToString();
            AssertSuccess(ListManager.InsertListItem(list.Id, null, Tr, values, user, null).ResultType, new List<Alert>());

            var grid = ListManager.GetListItemsByListIdFieldNames(list.Id, new Dictionary<string, object>(), null, 0, 10, -1, Tr);

            // Grid columns are named "Field_" plus the column Id. The value here is the lookup
            // Title, not the stored Guid.
            Assert.Equal("Kırmızı", grid.Rows[0]["Field_" + color.Id]);
            // The relation is pointed at the built-in User list to check that UpdateListRelation
            // persists RelatedListId. Delete must then report one affected row.
            relation.RelatedListId = ListManager.GetListByListName("User").Id;
            ListManager.UpdateListRelation(relation);
            Assert.Contains(ListManager.GetAllListRelation(), r => r.Id == relation.Id && r.RelatedListId == relation.RelatedListId);
            Assert.Equal(1, ListManager.DeleteListRelation(relation.Id));
            Assert.DoesNotContain(ListManager.GetListRelationByListId(list.Id), r => r.Id == relation.Id);
        }

        /// <summary>
        /// Two permission rows may exist for the same list and role. GetListPermissionByListId must
        /// return them in insert order, and both delete forms must remove their row.
        /// </summary>
        [Fact]
        public void ListPermissions_AreInsertedUpdatedReadAndDeleted()
        {
            Guid roleId;
            var user = NewUser(out roleId);
            var list = NewList(user.Id);

            var read = ListManager.InsertListPermission(new ListPermissionViewModel { ListId = list.Id, RoleId = roleId, AllowRead = true });
            read.AllowChange = true;
            ListManager.UpdateListPermission(read);
            // A second row for the same role is accepted. It is kept apart from the first rather
            // than merged into it.
            var delete = ListManager.InsertListPermission(new ListPermissionViewModel { ListId = list.Id, RoleId = roleId, AllowDelete = true });

            Assert.True(ListManager.GetListPermissionById(read.Id).AllowChange);
            Assert.Equal(new[] { read.Id, delete.Id }, ListManager.GetListPermissionByListId(list.Id).Select(p => p.Id));
            Assert.Contains(ListManager.GetAllPermissions(), p => p.Id == delete.Id);
            Assert.Equal(1, ListManager.DeleteListPermission(read.Id));
            Assert.Null(ListManager.GetListPermissionById(read.Id));
            ListManager.DeleteListPermissionModel(delete);
            Assert.Empty(ListManager.GetListPermissionByListId(list.Id));
        }

        /// <summary>
        /// Steps are inserted with Order 2 before Order 1. The first, next and previous lookups
        /// must therefore follow Order, not insertion.
        /// </summary>
        [Fact]
        public void ListWorkflows_AreOrderedIntoFirstNextAndPreviousSteps()
        {
            Guid first, second;
            var user = NewUser(out first);
            NewUser(out second);
            var list = NewList(user.Id);
            var step2 = AddStep(list.Id, second, 2);
            var step1 = AddStep(list.Id, first, 1);

            Assert.Equal(step1.Id, ListManager.GetFirstWorkflow(list.Id).Id);
            Assert.Equal(new[] { step1.Id, step2.Id }, ListManager.GetListWorkflowsByListId(list.Id).Select(w => w.Id));
            // GetNextWorkflow takes and returns role ids, not step ids. After the last step it
            // returns Guid.Empty. GetPrevWorkflow returns the step itself, or null at the first
            // step.
            Assert.Equal(second, ListManager.GetNextWorkflow(list.Id, first));
            Assert.Equal(Guid.Empty, ListManager.GetNextWorkflow(list.Id, second));
            Assert.Equal(step1.Id, ListManager.GetPrevWorkflow(list.Id, second).Id);
            Assert.Null(ListManager.GetPrevWorkflow(list.Id, first));
            step2.Title = "Onay";
            Assert.Equal("Onay", ListManager.UpdateListWorkflow(step2).Title);
            Assert.Equal(1, ListManager.DeleteListWorkflow(step2.Id));
            Assert.Null(ListManager.GetListWorkflowById(step2.Id));
        }

        /// <summary>
        /// A plain insert saves an unpublished draft with defaults filled in. A second insert with
        /// the same ContentId adds a second language to the same draft.
        /// </summary>
        [Fact]
        public void InsertListItem_AddsDraftWithDefaultsAndASecondLanguage()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            AddColumn(list, "Code", 1, false);
            // A random site-language id, distinct from Tr, serves as the second language.
            var other = Guid.NewGuid();
            var values = Values("Merhaba Dünya");
            values["Code"] = "A1";

            var first = ListManager.InsertListItem(list.Id, null, Tr, values, user, null);
            AssertSuccess(first.ResultType, first.Alerts);
            values = Values("Hello World");
            values["Code"] = "B2";
            // Passing first.ContentId adds a row for the new language under the existing content
            // instead of creating a new item.
            var second = ListManager.InsertListItem(list.Id, first.ContentId, other, values, user, null);
            AssertSuccess(second.ResultType, second.Alerts);

            var tr = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, first.ContentId, Tr);
            var en = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, first.ContentId, other);
            // Slugs come from Title under tr-TR. For example, "Merhaba Dünya" becomes
            // "merhaba-dunya": it is lower-cased, ü becomes u, and the space becomes a hyphen.
            Assert.Equal("merhaba-dunya", tr["Slug"]);
            Assert.Equal("hello-world", en["Slug"]);
            // Code is not multi-language. The "B2" sent with the second language therefore also
            // shows on the Tr row, replacing "A1".
            Assert.Equal("B2", tr["Code"]);
            Assert.Equal(user.Id, new Guid(tr["CreatedBy"]));
            // Both language rows of one save share a BundleGuid. Versions and history are grouped
            // under that Guid.
            Assert.Equal(tr["BundleGuid"], en["BundleGuid"]);
            Assert.True(DateTime.Now - DateTime.Parse(tr["CreateDate"]) < TimeSpan.FromMinutes(1));
            var content = ListManager.GetContentById(first.ContentId);
            Assert.False(content.IsLive);
            // The draft gets a task at the first workflow step, assigned to the inserting user.
            var task = TaskManager.GetTaskById(content.TaskId.Value);
            Assert.Equal(user.Id, task.AssignedTo);
            Assert.Equal(ListManager.GetFirstWorkflow(list.Id).Id, task.WfId);
        }

        /// <summary>
        /// Three failed inserts, and none may leave a row: a required column left empty, a user
        /// without the first step's role, and a forbidden upload type.
        /// </summary>
        [Fact]
        public void InsertListItem_RefusesAnEmptyRequiredFieldAndAUserWithoutTheFirstStepsRole()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            AddColumn(list, "Author", 1, required: true);
            Guid otherRole;
            // The outsider has a role of its own, which holds no step of this list's workflow.
            var outsider = NewUser(out otherRole);

            var missing = ListManager.InsertListItem(list.Id, null, Tr, Values("Yazarsız"), user, null);
            var noRole = ListManager.InsertListItem(list.Id, null, Tr, Values("Yetkisiz"), outsider, null);

            Assert.Equal(ResultType.Fail, missing.ResultType);
            Assert.Equal("Author Alanı boş geçilemez.", missing.Alerts.Single().Message);
            Assert.Equal(ResultType.Fail, noRole.ResultType);
            Assert.Equal("WorkFlow tanımında bu task için yetkiniz bulunmamaktadır.", noRole.Alerts.Single().Message);
            // A type 26 column not stored in the database. An upload to it is checked by file
            // type.
            AddColumn(list, "Page", 26);
            // Author is filled this time, so the required check passes and the file-type check is
            // what fails.
            var script = ListManager.InsertListItem(list.Id, null, Tr, new NameValueCollection { { "Title", "Betik" }, { "Author", "Ben" } }, user, new PostedFiles("Page", new PostedFile("a.aspx", new byte[] { 1 })));
            Assert.Equal("Page için bu dosya türü yüklenemez.", script.Alerts.Single().Message);
            Assert.Equal(0, ListManager.GetListItemCountByListId(list.Id, new Dictionary<string, object>(), -1, "tr"));
        }

        /// <summary>
        /// With one step, AddAndApprove publishes and clears the task. With two steps, the item
        /// waits at step 2 with no assignee, and only the approver's role may edit it.
        /// </summary>
        [Fact]
        public void AddAndApproveListItem_PublishesAtTheLastStepAndWaitsUnassignedOtherwise()
        {
            UserViewModel user;
            var single = NewWorkflowList(out user);
            var twoSteps = NewList(user.Id);
            AddStep(twoSteps.Id, RoleOf(user), 1);
            Guid approverRole;
            var approver = NewUser(out approverRole);
            var step2 = AddStep(twoSteps.Id, approverRole, 2);

            var published = AddAndApprove(single, user, "Yayında");
            var waiting = AddAndApprove(twoSteps, user, "Onayda");

            // GetListItem reads the live row. The tests expect a fresh list's first publish at 1
            // and each later publish at the next number.
            Assert.Equal("Yayında", ListManager.GetListItem(single.Id, 1)["Title"]);
            var content = ListManager.GetContentById(published);
            Assert.True(content.IsLive);
            Assert.Null(content.TaskId);
            content = ListManager.GetContentById(waiting);
            Assert.False(content.IsLive);
            var task = TaskManager.GetTaskById(content.TaskId.Value);
            Assert.Equal(step2.Id, task.WfId);
            Assert.Null(task.AssignedTo);
            // The item waiting at step 2 has no live row yet.
            Assert.Empty(ListManager.GetListItem(twoSteps.Id, 1));
            Assert.Equal(ListItemTaskStatus.Editable, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(twoSteps.Id, waiting, approver.Id));
            Assert.Equal(ListItemTaskStatus.Readonly, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(twoSteps.Id, waiting, user.Id));
            // Removing the only step of the single-step list leaves the published item read-only
            // even for its author.
            ListManager.DeleteListWorkflow(ListManager.GetFirstWorkflow(single.Id).Id);
            Assert.Equal(ListItemTaskStatus.Readonly, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(single.Id, published, user.Id));
        }

        /// <summary>
        /// UpdateAndApprove republishes and stores the uploaded file. After that, once the user
        /// takes the item over, a colleague in the same role may not update it.
        /// </summary>
        [Fact]
        public void UpdateAndApproveListItem_RepublishesAndOnlyTheTaskHolderMayUpdate()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var colleague = NewUserInRole(RoleOf(user));
            // The file is stored in the database, so its bytes can be read back by version Id and
            // column Id.
            var file = AddColumn(list, "Document", 26, storedInDb: true);
            AddColumn(list, "Page", 26);
            var contentId = AddAndApprove(list, user, "İlk");
            var data = new byte[] { 7, 8, 9 };

            var result = ListManager.UpdateAndApproveListItem(list.TableName, contentId, Tr, Values("İkinci"), user.Id, new PostedFiles("Document", new PostedFile("b.pdf", data)));

            AssertSuccess(result.ResultType, result.Alerts);
            Assert.Equal("İkinci", ListManager.GetListItem(list.Id, 2)["Title"]);
            // The Id of the newest version row is the key GetListItemFile needs for this save's
            // upload.
            var version = (int)ListManager.GetLastListItemVersionByListIdContentId(list.Id, contentId).Rows[0]["Id"];
            Assert.Equal(data, ListManager.GetListItemFile(list.Id, version, file.Id));
            Assert.Null(ListManager.GetContentById(contentId).TaskId);

            // TakeOver assigns the task to the user. From then on, the shared role alone is not
            // enough to save.
            TaskManager.TakeOver(list.Id, contentId, user.Id, TaskType.Edit);
            var refused = ListManager.UpdateListItem(list.Id, contentId, Tr, Values("Başkası"), colleague, null);
            Assert.Equal(ResultType.Fail, refused.ResultType);
            Assert.Equal("Üzerinize almadığınız bir kaydı değiştirip kaydedemezsiniz. ContentId=" + contentId, refused.Alerts.Single().Message);
            // The extension is upper case here, and the refusal shows the file-type check does not
            // depend on case.
            var script = ListManager.UpdateListItem(list.Id, contentId, Tr, Values("Betik"), user, new PostedFiles("Page", new PostedFile("b.ASPX", data)));
            Assert.Equal("Page için bu dosya türü yüklenemez.", script.Alerts.Single().Message);
            // A plain update changes only the draft. The live row must still show "İkinci" until
            // ApproveListItem publishes it as the third live row.
            var updated = ListManager.UpdateListItem(list.Id, contentId, Tr, Values("Üçüncü"), user, null);
            AssertSuccess(updated.ResultType, updated.Alerts);
            Assert.Equal(1, updated.AffectedRows);
            Assert.Equal("İkinci", ListManager.GetListItem(list.Id, 2)["Title"]);
            var approved = ListManager.ApproveListItem(list, contentId, Tr, Values("Üçüncü"), user, null);
            AssertSuccess(approved.ResultType, approved.Alerts);
            Assert.Equal("Üçüncü", ListManager.GetListItem(list.Id, 3)["Title"]);
        }

        /// <summary>
        /// The Slug column is set unique with uniquification. A repeated title then gets a suffixed
        /// slug, while re-saving the item that already owns the slug keeps it.
        /// </summary>
        [Fact]
        public void UniqueSlug_IsUniquifiedAgainstLiveItemsAndEditsOfTheItemKeepIt()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var slug = ListManager.GetListColumnsByListId(list.Id).Single(c => c.FieldName == "Slug");
            slug.RowState = ColumnState.Modified.ToString();
            slug.IsUnique = true;
            slug.IsUniquification = true;
            ListManager.UpdateListColumns(new List<ListColumnViewModel> { slug });

            var first = AddAndApprove(list, user, "Aynı Başlık");
            var second = AddAndApprove(list, user, "Aynı Başlık");
            // The first item is saved again with the same title. If its own slug counted against
            // it, it would get a suffix.
            var edited = ListManager.UpdateAndApproveListItem(list.TableName, first, Tr, Values("Aynı Başlık"), user.Id, null);

            AssertSuccess(edited.ResultType, edited.Alerts);
            Assert.Equal("ayni-baslik", ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, first, Tr)["Slug"]);
            // "Aynı Başlık" turns into "ayni-baslik" (ı becomes i, ş becomes s). The second item
            // gets a hyphen and digits appended.
            Assert.Matches("^ayni-baslik-[0-9]+$", ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, second, Tr)["Slug"]);
        }

        /// <summary>
        /// Rejecting at step 2 sends the task back to step 1 with no assignee. The last version
        /// stays the one made when the approver took the item over, not the approver's edit.
        /// </summary>
        [Fact]
        public void RejectListItem_SendsTheTaskOneStepBackWithTheVersionTakenOver()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            Guid approverRole;
            var approver = NewUser(out approverRole);
            var step2 = AddStep(list.Id, approverRole, 2);
            var contentId = AddAndApprove(list, user, "Taslak");
            // The approver must hold the task before an update is accepted, as the update test
            // shows.
            TaskManager.TakeOver(list.Id, contentId, approver.Id, TaskType.Edit);
            AssertSuccess(ListManager.UpdateListItem(list.Id, contentId, Tr, Values("Onaycının değişikliği"), approver, null).ResultType, new List<Alert>());

            var result = ListManager.RejectListItem(list.Id, contentId, approver.Id);

            AssertSuccess(result.ResultType, result.Alerts);
            var task = TaskManager.GetTaskById(ListManager.GetContentById(contentId).TaskId.Value);
            Assert.Equal(ListManager.GetFirstWorkflow(list.Id).Id, task.WfId);
            Assert.Null(task.AssignedTo);
            // The approver's change is not in the last version row. It still holds the title from
            // the user's approval.
            Assert.Equal("Taslak", ListManager.GetLastListItemVersionByListIdContentId(list.Id, contentId).Rows[0]["Title"]);
            Assert.Equal(ListItemTaskStatus.Editable, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, user.Id));
            // A second round must behave the same way. The kept version follows the latest
            // approval ("Taslak 2").
            AssertSuccess(ListManager.UpdateAndApproveListItem(list.TableName, contentId, Tr, Values("Taslak 2"), user.Id, null).ResultType, new List<Alert>());
            TaskManager.TakeOver(list.Id, contentId, approver.Id, TaskType.Edit);
            AssertSuccess(ListManager.RejectListItem(list.Id, contentId, approver.Id).ResultType, new List<Alert>());
            Assert.Equal("Taslak 2", ListManager.GetLastListItemVersionByListIdContentId(list.Id, contentId).Rows[0]["Title"]);
        }

        /// <summary>
        /// On a one-step list, unpublish takes the live row away at once. Direct live delete and
        /// republish move the item's live row number. DeleteAndApprove marks the content deleted.
        /// </summary>
        [Fact]
        public void UnPublishAndDelete_RunThroughTheWorkflow()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var kept = AddAndApprove(list, user, "Kalıcı");
            var removed = AddAndApprove(list, user, "Silinecek");

            AssertSuccess(ListManager.UnPublishListItem(list.Id, kept, user.Id).ResultType, new List<Alert>());
            Assert.False(ListManager.GetContentById(kept).IsLive);
            Assert.Empty(ListManager.GetListItem(list.Id, 1));
            // The live bundle is saved before the live row is removed, so PublishListItem can put
            // back that same version.
            var bundle = ListManager.GetContentById(removed).LiveBundleGuid.Value;
            ListManager.DeleteListItemFromLive(list.Id, removed);
            Assert.Empty(ListManager.GetListItem(list.Id, 2));
            ListManager.PublishListItem(list.Id, removed, bundle);
            Assert.Equal("Silinecek", ListManager.GetListItem(list.Id, 3)["Title"]);
            var deleted = ListManager.DeleteAndApproveListItem(list.TableName, removed, user.Id);

            AssertSuccess(deleted.ResultType, deleted.Alerts);
            Assert.True(ListManager.GetContentById(removed).IsDeleted);
            Assert.Empty(ListManager.GetListItem(list.Id, 3));
            // Only the unpublished item is still counted. The deleted item drops out of the count.
            Assert.Equal(1, ListManager.GetListItemCountByListId(list.Id, new Dictionary<string, object>(), -1, "tr"));
        }

        /// <summary>
        /// On two steps, an unpublish request waits for the approver. An item already inside a
        /// workflow started for another action refuses unpublish.
        /// </summary>
        [Fact]
        public void UnPublishListItem_OnTwoStepsWaitsForTheApproverAndRefusesARunningWorkflowOfAnotherKind()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            Guid approverRole;
            var approver = NewUser(out approverRole);
            AddStep(list.Id, approverRole, 2);
            var live = AddAndApprove(list, user, "Yayında");
            // The approver holds step 2, so this approval publishes the item the user sent
            // forward.
            AssertSuccess(ListManager.UpdateAndApproveListItem(list.TableName, live, Tr, Values("Yayında"), approver.Id, null).ResultType, new List<Alert>());
            var waiting = AddAndApprove(list, user, "Onayda");

            var refused = ListManager.UnPublishListItem(list.Id, waiting, approver.Id);
            var requested = ListManager.UnPublishListItem(list.Id, live, user.Id);

            // The waiting item's task came from an add, so unpublishing it is refused with this
            // alert.
            Assert.Equal("Başka bir amaçla başlatılan workflow içinde yayından kaldırma işlemi yapamazsınız", refused.Alerts.Single().Message);
            AssertSuccess(requested.ResultType, requested.Alerts);
            Assert.Equal("Yayında", ListManager.GetListItem(list.Id, 1)["Title"]);
            // The request alone changes nothing live. The row and its CreatedBy stay until the
            // approver approves at 488, and then the item leaves the live list.
            Assert.Equal(user.Id, new Guid(ListManager.GetListItem(list.Id, 1)["CreatedBy"]));
            AssertSuccess(ListManager.UpdateAndApproveListItem(list.TableName, live, Tr, Values("Yayında"), approver.Id, null).ResultType, new List<Alert>());
            Assert.False(ListManager.GetContentById(live).IsLive);
            Assert.Empty(ListManager.GetListItem(list.Id, 1));
        }

        /// <summary>
        /// Deleting one language from a draft removes only that language's row. The draft's bundle
        /// must then list Tr alone.
        /// </summary>
        [Fact]
        public void DeleteListItemSiteLanguage_RemovesOneLanguageFromTheDraft()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var other = Guid.NewGuid();
            var contentId = ListManager.InsertListItem(list.Id, null, Tr, Values("Türkçe"), user, null).ContentId;
            ListManager.InsertListItem(list.Id, contentId, other, Values("English"), user, null);

            var result = ListManager.DeleteListItemSiteLanguage(list.Id, contentId, other, user.Id);

            AssertSuccess(result.ResultType, result.Alerts);
            Assert.Equal(1, result.AffectedRows);
            // The draft's bundle is reached through its task, since the draft is not yet a
            // published version.
            var bundle = TaskManager.GetTaskById(ListManager.GetContentById(contentId).TaskId.Value).BundleGuid.ToString();
            Assert.Equal(new[] { Tr }, ListManager.GetListHistorySiteLanguagesByListIdBundleGuid(list.Id, bundle).Select(l => l.SiteLanguageContentId));
        }

        /// <summary>
        /// After one insert with a stored file and one approval, the test reads back the file, the
        /// live row, the last version, the history entries and the language lists.
        /// </summary>
        [Fact]
        public void ListItemDetails_ReadVersionsHistoryLanguagesAndTheStoredFile()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var file = AddColumn(list, "Document", 26, storedInDb: true);
            var data = new byte[] { 1, 2, 3, 250 };
            var inserted = ListManager.InsertListItem(list.Id, null, Tr, Values("Belge"), user, new PostedFiles("Document", new PostedFile("a.pdf", data)));
            AssertSuccess(inserted.ResultType, inserted.Alerts);
            var contentId = inserted.ContentId;
            AssertSuccess(ListManager.ApproveListItem(list, contentId, Tr, Values("Belge"), user, null).ResultType, new List<Alert>());

            // The upload is read by the Id the insert returned and the file column's Id. The bytes
            // must match exactly.
            Assert.Equal(data, ListManager.GetListItemFile(list.Id, inserted.InsertedId, file.Id));
            Assert.Equal("Belge", ListManager.GetListItem(list.Id, 1)["Title"]);
            var last = ListManager.GetLastListItemVersionByListIdContentId(list.Id, contentId).Rows[0];
            var bundle = last["BundleGuid"].ToString();
            Assert.Equal(last["Id"].ToString(), ListManager.GetListItemByListIdContentIdSitelanguageIdBundleGuid(list.Id, contentId, Tr, bundle)["Id"]);
            var history = ListManager.GetListItemHistory(list.Id, contentId);
            Assert.Contains(history, h => h.ActionType == (int)TaskActionType.Create && h.ListWorkFlowTitle == "Adım 1" && h.ListItemTitle == "Belge");
            // Approving at the last step writes an AutoFinished history entry besides the Create
            // entry of step "Adım 1".
            Assert.Contains(history, h => h.ActionType == (int)TaskActionType.AutoFinished);
            var versions = ListManager.GetListVersionSiteLanguagesByListIdContentId(list.Id, contentId);
            Assert.Equal("tr", versions.Single(v => v.SiteLanguageContentId == Tr).SiteLanguageSlug);
            Assert.Equal(Tr, ListManager.GetListHistorySiteLanguagesByListIdBundleGuid(list.Id, bundle).Single().SiteLanguageContentId);
            Assert.Contains(ListManager.GetListVersionSiteLanguagesByListId(list.Id), v => v.SiteLanguageContentId == Tr && v.SiteLanguageSlug == "tr");
        }

        /// <summary>
        /// Admin-grid filters are keyed "Filter", "FilterMin" or "FilterMax" plus a column Id. The
        /// sort is a raw order clause on alias t1, and the count takes a status argument.
        /// </summary>
        [Fact]
        public void AdminGrid_FiltersSortsWindowsAndCounts()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var stock = AddColumn(list, "Stock", 21);
            var price = AddColumn(list, "Price", 19);
            var title = ListManager.GetListColumnByListNameFieldName(list.TableName, "Title");
            var updateDate = ListManager.GetListColumnByListNameFieldName(list.TableName, "UpdateDate");
            // Each entry is "Title:Stock:Price". Prices are read under tr-TR, so "1500,50" is
            // 1500.5.
            foreach (var item in new[] { "Elma:5:500", "Armut:10:1500,50", "Elma Suyu:20:2500" })
            {
                var values = Values(item.Split(':')[0]);
                values["Stock"] = item.Split(':')[1];
                values["Price"] = item.Split(':')[2];
                ListManager.InsertListItem(list.Id, null, Tr, values, user, null);
            }
            // The lower-case "elma" must match "Elma" and "Elma Suyu", so title filtering ignores
            // case and matches inside the text.
            var apples = new Dictionary<string, object> { { "Filter" + title.Id, "elma" } };
            // The title must contain "Elma" and Stock must be at least 10, which leaves only "Elma
            // Suyu" with 20.
            var bigApples = new Dictionary<string, object> { { "Filter" + title.Id, "Elma" }, { "FilterMin" + stock.Id, 10 } };
            var future = new Dictionary<string, object> { { "FilterMin" + updateDate.Id, DateTime.Now.AddDays(1) } };
            // Price between 1000 and 2000 matches only "Armut" at 1500,50. "Elma" at 500 and "Elma
            // Suyu" at 2500 fall outside.
            var midPriced = new Dictionary<string, object> { { "FilterMin" + price.Id, 1000.0 }, { "FilterMax" + price.Id, 2000.0 } };

            var sorted = ListManager.GetListItemsByListIdFieldNames(list.Id, apples, "t1.Title DESC", 0, 10, 0, Tr);
            // Called with 1 and 2 and no filter, this is expected to return only "Armut", the
            // second item inserted.
            var window = ListManager.GetListItemsByListIdFieldNames(list.Id, new Dictionary<string, object>(), null, 1, 2, -1, Tr);

            Assert.Equal(new object[] { "Elma Suyu", "Elma" }, sorted.Rows.Cast<System.Data.DataRow>().Select(r => r["Field_" + title.Id]));
            Assert.Equal("Armut", window.Rows.Cast<System.Data.DataRow>().Single()["Field_" + title.Id]);
            Assert.Equal(1, ListManager.GetListItemCountByListId(list.Id, bigApples, -1, "tr"));
            Assert.Equal(0, ListManager.GetListItemCountByListId(list.Id, future, -1, "tr"));
            Assert.Equal(1, ListManager.GetListItemCountByListId(list.Id, midPriced, -1, "tr"));
            // With status 1 the apple filter counts nothing, while status 0 with no filter counts
            // all three unapproved items.
            Assert.Equal(0, ListManager.GetListItemCountByListId(list.Id, apples, 1, "tr"));
            Assert.Equal(3, ListManager.GetListItemCountByListId(list.Id, new Dictionary<string, object>(), 0, "tr"));
        }

        /// <summary>
        /// Lookup values come back as ContentId and Title pairs in title order. "Mavi" is therefore
        /// first even though "Sarı" was inserted first.
        /// </summary>
        [Fact]
        public void GetForeignKeyValuesByListName_GivesTheLookupItemsByTitle()
        {
            UserViewModel user;
            var lookup = NewWorkflowList(out user, 3);
            var yellow = AddAndApprove(lookup, user, "Sarı");
            var blue = AddAndApprove(lookup, user, "Mavi");

            var values = ListManager.GetForeignKeyValuesByListName(lookup.TableName, "tr");

            Assert.Equal(new[] { blue + ":Mavi", yellow + ":Sarı" }, values.Select(v => v.ContentId + ":" + v.Title));
        }

        /// <summary>
        /// InsertContent must assign a non-empty Id. TakeVersionCopy must copy the current draft
        /// under the given bundle, which then becomes the last version.
        /// </summary>
        [Fact]
        public void Content_IsInsertedUpdatedAndItsVersionCopied()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var contentId = ListManager.InsertListItem(list.Id, null, Tr, Values("Sürüm"), user, null).ContentId;
            var bundle = Guid.NewGuid();

            var content = ListManager.InsertContent(new ContentViewModel { IsLive = false });
            content.IsLive = true;
            var updated = ListManager.UpdateContent(content);
            ListManager.TakeVersionCopy(list.Id, contentId, bundle);

            Assert.NotEqual(Guid.Empty, content.Id);
            Assert.True(updated.IsLive);
            Assert.True(ListManager.GetContentById(content.Id).IsLive);
            Assert.Equal("Sürüm", ListManager.GetListItemByListIdContentIdSitelanguageIdBundleGuid(list.Id, contentId, Tr, bundle.ToString())["Title"]);
            Assert.Equal(bundle.ToString(), ListManager.GetLastListItemVersionByListIdContentId(list.Id, contentId).Rows[0]["BundleGuid"].ToString());
        }

        /// <summary>
        /// Task status follows the assignee. Creating a task needs the list's role, and criteria
        /// queries page and count tasks by user, role, flag and type.
        /// </summary>
        [Fact]
        public void Tasks_AreCreatedTakenOverReleasedAndListed()
        {
            UserViewModel user;
            var list = NewWorkflowList(out user);
            var roleId = RoleOf(user);
            var colleague = NewUserInRole(roleId);
            Guid otherRole;
            var outsider = NewUser(out otherRole);
            var contentId = AddAndApprove(list, user, "Görev");

            // A null content id asks whether the user may add a new item. The first step's role
            // makes that Editable.
            Assert.Equal(ListItemTaskStatus.Editable, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, null, user.Id));
            Assert.Equal(ListItemTaskStatus.Readonly, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, outsider.Id));
            var task = TaskManager.TakeOver(list.Id, contentId, colleague.Id, TaskType.Edit);
            Assert.Equal(task.Id, ListManager.GetContentById(contentId).TaskId);
            // The holder sees Locked and another user of the same role sees LockedByOthers.
            // Clearing AssignedTo through UpdateFromViewModel makes the item Editable again.
            Assert.Equal(ListItemTaskStatus.Locked, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, colleague.Id));
            Assert.Equal(ListItemTaskStatus.LockedByOthers, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, user.Id));
            task = TaskManager.GetTaskById(task.Id);
            task.AssignedTo = null;
            TaskManager.UpdateFromViewModel(task);
            Assert.Equal(ListItemTaskStatus.Editable, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, user.Id));
            // Both task-creating calls return null for a user without the workflow role, and a
            // task for the user otherwise.
            Assert.Null(TaskManager.CreateNewTask(list.Id, contentId, Guid.NewGuid(), outsider.Id, TaskType.Edit));
            Assert.Equal(user.Id, TaskManager.CreateNewTask(list.Id, contentId, Guid.NewGuid(), user.Id, TaskType.Edit).AssignedTo);

            var fresh = ListManager.InsertContent(new ContentViewModel());
            Assert.Null(TaskManager.NewTask(list.Id, Guid.NewGuid(), outsider.Id, TaskType.Add, fresh.Id));
            var added = TaskManager.NewTask(list.Id, Guid.NewGuid(), user.Id, TaskType.Add, fresh.Id);
            Assert.Equal((int)TaskType.Add, TaskManager.GetTaskById(added.Id).TaskType);

            var page = TaskManager.GetTasksByCriteria(1, 10, user.Id, roleId, false, (int)TaskType.Edit, "tr");
            Assert.Equal("Görev", page.TaskList.Single().Title);
            Assert.Equal(1, TaskManager.GetTaskCountByCriteria(user.Id, roleId, false, (int)TaskType.Edit));
            // Null user, flag and type count every task of this test's role, which must come to 3.
            Assert.Equal(3, TaskManager.GetTaskCountByCriteria(null, roleId, null, null));
        }
    }
}
