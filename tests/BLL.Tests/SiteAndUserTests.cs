/*
 * Exercises the business-layer managers with xUnit facts against a data store that already holds
 * seeded rows: an application row with Id 1, a "tr" site language, a root language with a null
 * slug, and a site map row with Id 1. Each test builds its own rows through the private helpers,
 * drives the static manager methods, and asserts on what reads back. Slugs, names and paths come
 * from Unique, so rows from earlier runs or other tests do not clash. Shared lists are therefore
 * checked with Contains and DoesNotContain rather than exact counts. xUnit creates a new instance
 * per test, so the constructor sets the culture before every fact.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using BLL.DataSourceManager;
using BLL.Helpers;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Xunit;

namespace BLL.Tests
{
    // Application, site languages and site map, pages and plug-ins, users, roles, modules, templates, helpers:
    // through the managers as the ASP.NET site calls them.
    public class SiteAndUserTests
    {
        // The site's culture, in which its requests run.
        public SiteAndUserTests()
        {
            // Under tr-TR, culture-sensitive casing follows Turkish rules, where "I" lowercases to
            // dotless "ı". The case-insensitive Like checks and the friendly-URL folding below run
            // under this culture.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the first 8 are kept. For
        /// example, Unique("page") gives "page-" plus 8 hex characters, 13 characters in all.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static int TrId()
        {
            // The seeded "tr" language is looked up on every call. The unknown-slug assertion
            // shows a missing language comes back with Id 0 rather than null, so this would return
            // 0 instead of throwing.
            return SiteManager.GetSiteLanguagesBySlug("tr").Id;
        }

        private static Page NewPage(int? parentPageId, int order, bool isActive = true, bool isPublished = true)
        {
            // Every page goes under the "tr" language with a unique FullPath. The order argument
            // is what the tree tests use to check sibling ordering.
            return PageManager.Insert(new Page
            {
                ParentPageId = parentPageId,
                SiteLanguageId = TrId(),
                FullPath = "/" + Unique("page"),
                IsActive = isActive,
                IsPublished = isPublished,
                Order = order
            });
        }

        private static UserViewModel NewUser(string password = "secret", bool isActive = true)
        {
            // The default password "secret" is what the users test later expects LogOn to reject
            // once the password has changed.
            return UserManager.Insert(new UserViewModel { Slug = Unique("user"), Password = password, IsActive = isActive });
        }

        private static RoleViewModel NewRole()
        {
            return RoleManager.InsertRole(new RoleViewModel { Slug = Unique("role"), IsActive = true });
        }

        private static void AddUserRole(Guid userId, Guid roleId)
        {
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = userId, RoleId = roleId, CreateDate = DateTime.Now });
        }

        [Fact]
        public void Application_IsReadChangedAndReadBack()
        {
            var application = ApplicationManager.GetApplication();
            Assert.Equal(1, application.Id);
            Assert.NotNull(application.Title);

            application.Title = Unique("MCMS");
            // Update hands back the very instance it was given, and the next read confirms the new
            // title was stored.
            Assert.Same(application, ApplicationManager.Update(application));

            Assert.Equal(application.Title, ApplicationManager.GetApplication().Title);
        }

        [Fact]
        public void SiteLanguages_ById_BySlug_BlankSlugIsRoot_ActiveOnly()
        {
            var tr = SiteManager.GetSiteLanguagesBySlug("tr");
            // The "tr" row carries the seeded content id.
            Assert.Equal(new Guid("11111111-1111-1111-1111-111111111111"), tr.ContentId);
            Assert.Equal("tr", SiteManager.GetSiteLanguageById(tr.Id).Slug);

            // A whitespace-only slug resolves to the root language, whose Slug reads back as null.
            // A null slug resolves to the same row.
            var root = SiteManager.GetSiteLanguagesBySlug(" ");
            Assert.NotEqual(0, root.Id);
            Assert.Null(root.Slug);
            Assert.Equal(root.Id, SiteManager.GetSiteLanguagesBySlug(null).Id);
            // An unknown slug yields an object with Id 0, not null.
            Assert.Equal(0, SiteManager.GetSiteLanguagesBySlug(Unique("xx")).Id);

            var active = SiteManager.GetActiveSiteLanguages();
            Assert.Contains(active, l => l.Id == tr.Id && l.Slug == "tr");
            // The root language is left out of the active list.
            Assert.DoesNotContain(active, l => l.Id == root.Id);
        }

        [Fact]
        public void SiteMapLastUpdate_IsRead()
        {
            var siteMap = SiteManager.GetSiteMapLastUpdate();
            Assert.Equal(1, siteMap.Id);
            // Compares against the seeded timestamp.
            Assert.Equal(new DateTime(2024, 1, 1), siteMap.LastUpdateDate);
        }

        [Fact]
        public void PageTree_SiteSide()
        {
            // The tree is root, then children with Order 1 (inactive), 2 (unpublished), 4 (third)
            // and 3 (second), plus a grandchild under second. third is inserted before second, so
            // sibling order must come from Order and not from insertion.
            var root = NewPage(null, 1);
            var inactive = NewPage(root.Id, 1, isActive: false);
            var unpublished = NewPage(root.Id, 2, isPublished: false);
            var third = NewPage(root.Id, 4);
            var second = NewPage(root.Id, 3);
            var grandChild = NewPage(second.Id, 1);

            var byLanguage = SiteManager.GetAllActiveBySiteLanguageId(TrId());
            Assert.Contains(byLanguage, p => p.Id == second.Id);
            // The per-language active list drops the inactive page, while GetPageBySiteLanguageId
            // on the next line keeps it.
            Assert.DoesNotContain(byLanguage, p => p.Id == inactive.Id);
            Assert.Contains(SiteManager.GetPageBySiteLanguageId(TrId()), p => p.Id == inactive.Id);
            Assert.Contains(SiteManager.GetActivePages(), p => p.Id == grandChild.Id);
            Assert.DoesNotContain(SiteManager.GetActivePages(), p => p.Id == inactive.Id);

            // Ancestors come back from the top down, root first and then second, and exclude the
            // page itself. A top-level page has none.
            Assert.Equal(new[] { root.Id, second.Id }, SiteManager.GetParentPage(grandChild.Id).Select(p => p.Id));
            Assert.Empty(SiteManager.GetParentPage(root.Id));

            // Trace: Order 1 is inactive and Order 2 is unpublished, so the first child is second
            // at Order 3, ahead of third at Order 4. A childless page yields Id 0 rather than
            // null.
            Assert.Equal(second.Id, SiteManager.GetFirstChildPage(root.Id).Id);
            Assert.Equal(0, SiteManager.GetFirstChildPage(third.Id).Id);
            // All four direct children are counted, the inactive and unpublished ones included;
            // the grandchild is not.
            Assert.Equal(4, SiteManager.GetCountPage(root.Id));

            Assert.Equal(second.Id, SiteManager.GetPageByFullPath(second.FullPath).Id);
            Assert.Null(SiteManager.GetPageByFullPath("/" + Unique("none")));

            // Domains are the top-level pages: root is listed, but second, which has a parent, is
            // not.
            var domains = SiteManager.GetAllDomains();
            Assert.Contains(domains, p => p.Id == root.Id && p.FullPath == root.FullPath);
            Assert.DoesNotContain(domains, p => p.Id == second.Id);
        }

        [Fact]
        public void PageTree_AdminSide()
        {
            // child gets Order 2 and sibling gets Order 1, so the admin lists must put sibling
            // first.
            var root = NewPage(null, 1);
            var child = NewPage(root.Id, 2);
            var sibling = NewPage(root.Id, 1);
            Assert.NotEqual(0, child.Id);

            Assert.Equal(child.FullPath, PageManager.GetPageById(child.Id).FullPath);
            Assert.Null(PageManager.GetPageById(-1));

            // Both the path and the IsActive flag must persist through Update.
            child.FullPath = "/" + Unique("moved");
            child.IsActive = false;
            Assert.Same(child, PageManager.Update(child));
            var read = PageManager.GetPageById(child.Id);
            Assert.Equal(child.FullPath, read.FullPath);
            Assert.False(read.IsActive);

            // Admin child lists sort by Order and keep the now inactive child.
            Assert.Equal(new[] { sibling.Id, child.Id }, PageManager.GetChildPageByParentPageId(root.Id).Select(p => p.Id));
            var userId = NewUser().Id;
            // A fresh user with no roles still gets both children here. An unrelated language id
            // gives an empty list, and null language and parent return top-level pages.
            Assert.Equal(new[] { sibling.Id, child.Id }, PageManager.GetChildPages(TrId(), root.Id, userId).Select(p => p.Id));
            Assert.Empty(PageManager.GetChildPages(TrId() + 1000, root.Id, userId));
            Assert.Contains(PageManager.GetChildPages(null, null, userId), p => p.Id == root.Id);

            var active = PageManager.GetAllActiveBySiteLanguageId(TrId());
            Assert.Contains(active, p => p.Id == sibling.Id);
            // The admin active list drops child, because the update above deactivated it.
            Assert.DoesNotContain(active, p => p.Id == child.Id);

            // Deleting root also removes its children, so all three reads come back null.
            Assert.True(PageManager.Delete(root));
            Assert.Null(PageManager.GetPageById(root.Id));
            Assert.Null(PageManager.GetPageById(child.Id));
            Assert.Null(PageManager.GetPageById(sibling.Id));
        }

        [Fact]
        public void PagePlugins_AndTheirProperties()
        {
            var page = NewPage(null, 1);
            var other = NewPage(null, 2);
            var first = PageManager.InsertPagePlugin(new PagePluginViewModel { PageId = page.Id });
            var second = PageManager.InsertPagePlugin(new PagePluginViewModel { PageId = page.Id });
            Assert.NotEqual(0, first.Id);

            // Plug-ins on a page come back in insertion order.
            Assert.Equal(new[] { first.Id, second.Id }, PageManager.GetPagePluginByPageId(page.Id).Select(p => p.Id));
            Assert.Equal(page.Id, PageManager.GetPagePluginById(first.Id).PageId);

            // A fresh PagePlugin carrying only the Id and a new PageId moves the second plug-in to
            // the other page.
            var moved = new PagePlugin { Id = second.Id, PageId = other.Id };
            Assert.Same(moved, PageManager.UpdatePagePlugin(moved));
            Assert.Equal(other.Id, PageManager.GetPagePluginById(second.Id).PageId);

            // The window runs one minute either side of now, to allow for clock differences when
            // checking the UpdateDate set at insert.
            var before = DateTime.Now.AddMinutes(-1);
            var property = PageManager.InsertPagePluginProperty(new PagePluginPropertyViewModel { PagePluginId = first.Id });
            PageManager.InsertPagePluginProperty(new PagePluginPropertyViewModel { PagePluginId = first.Id });
            Assert.NotEqual(0, property.Id);
            // Counts only the two properties of the first plug-in.
            Assert.Equal(2, PageManager.GetPagePluginProperty(first.Id).Count);
            var stored = PageManager.GetPagePluginPropertyById(property.Id);
            Assert.Equal(first.Id, stored.PagePluginId);
            Assert.InRange(stored.UpdateDate, before, DateTime.Now.AddMinutes(1));

            // An explicit UpdateDate passed to update is stored as given, not replaced by the
            // current time.
            var stamp = new DateTime(2020, 5, 6, 7, 8, 9);
            var entity = new PagePluginProperty { Id = property.Id, PagePluginId = first.Id, UpdateDate = stamp };
            Assert.Same(entity, PageManager.UpdatePagePluginProperty(entity));
            Assert.Equal(stamp, PageManager.GetPagePluginPropertyById(property.Id).UpdateDate);

            // The second plug-in was moved to other earlier, so once first is deleted the original
            // page has no plug-ins left.
            Assert.True(PageManager.DeletePagePlugşn(first));
            Assert.Null(PageManager.GetPagePluginById(first.Id));
            Assert.Equal(new[] { second.Id }, PageManager.GetPagePluginByPageId(other.Id).Select(p => p.Id));
            Assert.Empty(PageManager.GetPagePluginByPageId(page.Id));
        }

        [Fact]
        public void LogOn_AndAccount()
        {
            var user = NewUser("p@ss");
            var role = NewRole();
            AddUserRole(user.Id, role.Id);

            // A good password gives Status true, the user, and the role links from UserRoleSites.
            var account = UserManager.LogOn(user.Slug, "p@ss");
            Assert.True(account.Status);
            Assert.Equal(user.Id, account.User.Id);
            Assert.Equal(new[] { role.Id }, account.UserRoleSites.Select(r => r.RoleId));

            // A wrong password gives Status false and a null User.
            var refused = UserManager.LogOn(user.Slug, "wrong");
            Assert.False(refused.Status);
            Assert.Null(refused.User);

            // The account is built from the user name alone, with the same shape as LogOn. An
            // unknown name gives Status false.
            var byName = UserManager.GetAccountByUserName(user.Slug);
            Assert.True(byName.Status);
            Assert.Equal(user.Id, byName.User.Id);
            Assert.Equal(new[] { role.Id }, byName.UserRoleSites.Select(r => r.RoleId));
            Assert.False(UserManager.GetAccountByUserName(Unique("nobody")).Status);
        }

        [Fact]
        public void Users_InsertUpdateReadAndCriteria()
        {
            var user = NewUser();
            var inactive = NewUser(isActive: false);
            Assert.NotEqual(Guid.Empty, user.Id);
            Assert.Equal(user.Slug, UserManager.GetUserByUserId(user.Id).Slug);
            Assert.Null(UserManager.GetUserByUserId(Guid.NewGuid()));

            // The new password reads back as plain text, and the old default "secret" no longer
            // logs on.
            user.Password = "changed";
            Assert.Same(user, UserManager.Update(user));
            Assert.Equal("changed", UserManager.GetUserByUserId(user.Id).Password);
            Assert.False(UserManager.LogOn(user.Slug, "secret").Status);

            // GetAll includes inactive users.
            Assert.Contains(UserManager.GetAll(), u => u.Id == inactive.Id);
            Assert.Equal(new[] { user.Id }, UserManager.GetUserByCriteria(true, user.Slug).Select(u => u.Id));
            Assert.Empty(UserManager.GetUserByCriteria(false, user.Slug));
            var active = UserManager.GetUserByCriteria(true, null);
            Assert.Contains(active, u => u.Id == user.Id);
            Assert.DoesNotContain(active, u => u.Id == inactive.Id);
            Assert.Contains(UserManager.GetUserByCriteria(false, ""), u => u.Id == inactive.Id);
        }

        [Fact]
        public void UserRoles_InsertReadDelete()
        {
            var user = NewUser();
            var other = NewUser();
            var editor = NewRole();
            var author = NewRole();
            AddUserRole(user.Id, editor.Id);
            AddUserRole(user.Id, author.Id);
            AddUserRole(other.Id, author.Id);

            var roles = UserManager.GetUserRolesByUserId(user.Id);
            // Both sides are sorted, because the order in which role links come back is not
            // asserted.
            Assert.Equal(new[] { author.Id, editor.Id }.OrderBy(g => g), roles.Select(r => r.RoleId).OrderBy(g => g));
            var editorRole = roles.Single(r => r.RoleId == editor.Id);
            Assert.Equal(user.Id, UserManager.GetUserRoleById(editorRole.Id).UserId);

            // The single deleted link is reported as 1, and the row is gone afterwards.
            Assert.Equal(1, UserManager.UserRoleDelete(editorRole.Id));
            Assert.Null(UserManager.GetUserRoleById(editorRole.Id));

            // Removing by role clears the author link for both users, so neither has any role
            // left.
            Assert.Equal(1, UserManager.DeleteUserRoleByRoleId(author.Id));
            Assert.Empty(UserManager.GetUserRolesByUserId(user.Id));
            Assert.Empty(UserManager.GetUserRolesByUserId(other.Id));
        }

        [Fact]
        public void Roles_InsertUpdateSoftDeleteAndSlugControl()
        {
            var role = NewRole();
            var other = NewRole();
            Assert.NotEqual(Guid.Empty, role.Id);

            role.Slug = Unique("renamed");
            Assert.Same(role, RoleManager.UpdateRole(role));
            Assert.Equal(role.Slug, RoleManager.GetRoleById(role.Id).Slug);
            Assert.Null(RoleManager.GetRoleById(Guid.NewGuid()));

            // ControlSlug is true only when a different role already holds the slug. The role's
            // own id or an unused slug gives false.
            Assert.True(RoleManager.ControlSlug(role.Slug, other.Id));
            Assert.False(RoleManager.ControlSlug(role.Slug, role.Id));
            Assert.False(RoleManager.ControlSlug(Unique("free"), role.Id));

            Assert.Contains(RoleManager.GetActiveRoles(), r => r.Id == role.Id);
            // DeleteRole is a soft delete: it reports 1, and the role stays readable with IsActive
            // false. It leaves the active list but stays in GetAllRoles.
            Assert.Equal(1, RoleManager.DeleteRole(role.Id));
            Assert.False(RoleManager.GetRoleById(role.Id).IsActive);
            Assert.DoesNotContain(RoleManager.GetActiveRoles(), r => r.Id == role.Id);
            Assert.Contains(RoleManager.GetAllRoles(), r => r.Id == role.Id && r.Slug == role.Slug);
        }

        [Fact]
        public void Modules_InsertUpdateHierarchyLookupsAndDeletes()
        {
            var parent = ModuleManager.InsertModule(new ModuleViewModel { Name = Unique("parent"), Alias = Unique("p") });
            var child = ModuleManager.InsertModule(new ModuleViewModel { ParentId = parent.Id, Name = Unique("child"), Alias = Unique("c") });
            var loose = ModuleManager.InsertModule(new ModuleViewModel { Name = Unique("loose"), Alias = Unique("l") });
            Assert.NotEqual(Guid.Empty, child.Id);

            child.Alias = Unique("alias");
            Assert.Same(child, ModuleManager.UpdateModule(child));
            var read = ModuleManager.GetModuleById(child.Id);
            Assert.Equal(child.Alias, read.Alias);
            Assert.Equal(parent.Id, read.ParentId);

            // The hierarchical list places child directly after its parent.
            var all = ModuleManager.GetAllModuleHierarchical().Select(m => m.Id).ToList();
            Assert.Equal(all.IndexOf(parent.Id) + 1, all.IndexOf(child.Id));

            // Name and alias lookups return lists, each holding just the one match here.
            Assert.Equal(new[] { child.Id }, ModuleManager.GetModuleByName(child.Name).Select(m => m.Id));
            Assert.Equal(new[] { child.Id }, ModuleManager.GetModuleByAlias(child.Alias).Select(m => m.Id));

            Assert.Equal(1, ModuleManager.DeleteModule(child.Id));
            Assert.Null(ModuleManager.GetModuleById(child.Id));
            // child is already gone, so deleting parent by name removes one row.
            Assert.Equal(1, ModuleManager.DeleteModuleByName(parent.Name));
            Assert.Empty(ModuleManager.GetModuleByName(parent.Name));
            Assert.Equal(1, ModuleManager.DeleteModuleByAlias(loose.Alias));
            Assert.Empty(ModuleManager.GetModuleByAlias(loose.Alias));
        }

        [Fact]
        public void ModulePermissions_AndUserMenu()
        {
            var user = NewUser();
            var role = NewRole();
            AddUserRole(user.Id, role.Id);
            var content = ModuleManager.InsertModule(new ModuleViewModel { Name = Unique("content"), Alias = Unique("c") });
            var media = ModuleManager.InsertModule(new ModuleViewModel { Name = Unique("media"), Alias = Unique("m") });
            var other = ModuleManager.InsertModule(new ModuleViewModel { Name = Unique("other"), Alias = Unique("o") });

            // The grant gets a new Guid and echoes back its ModuleId.
            var grant = ModuleManager.InsertSiteModuleRole(new SiteModuleRoleViewModel { RoleId = role.Id, ModuleId = content.Id });
            Assert.NotEqual(Guid.Empty, grant.Id);
            Assert.Equal(content.Id, grant.ModuleId);
            ModuleManager.InsertSiteModuleRole(new SiteModuleRoleViewModel { RoleId = role.Id, ModuleId = other.Id });

            // Updating the grant moves it from content to media, so content has no grants left.
            grant.ModuleId = media.Id;
            Assert.Equal(media.Id, ModuleManager.UpdateSiteModuleRole(grant).ModuleId);
            Assert.Equal(new[] { grant.Id }, ModuleManager.GetRoleByModuleId(media.Id).Select(r => r.Id));
            Assert.Empty(ModuleManager.GetRoleByModuleId(content.Id));

            // The menu is the set of modules granted to the user's roles, media and other. Both
            // sides are sorted, since the order is not asserted.
            var menu = ModuleManager.GetModulesByUserId(user.Id).Select(m => m.Id).OrderBy(g => g);
            Assert.Equal(new[] { media.Id, other.Id }.OrderBy(g => g), menu);

            // Once the media grant is deleted, only other remains in the menu.
            Assert.Equal(1, ModuleManager.DeleteSiteModuleRole(grant.Id));
            Assert.Empty(ModuleManager.GetRoleByModuleId(media.Id));
            Assert.Equal(new[] { other.Id }, ModuleManager.GetModulesByUserId(user.Id).Select(m => m.Id));
        }

        [Fact]
        public void Templates_SaveAndSaveAgain()
        {
            var template = new TemplatesView();
            // SaveTemplate writes the new TemplateId back into the passed view, with two areas and
            // one data row.
            TemplateManager.SaveTemplate(template,
                new List<TemplateAreaView> { new TemplateAreaView(), new TemplateAreaView() },
                new List<TemplateDatasView> { new TemplateDatasView() });
            Assert.NotEqual(0, template.TemplateId);
            Assert.Equal(template.TemplateId, TemplateManager.GetTemplate(template.TemplateId).TemplateId);
            Assert.Equal(2, TemplateManager.GetTemplateArea(template.TemplateId).Count);
            Assert.Single(TemplateManager.GetTemplateData(template.TemplateId));

            // Saving the same template again replaces its children instead of appending. Trace: 2
            // areas plus 1 would give 3, but 1 remains; 1 data row plus 2 would give 3, but 2
            // remain.
            TemplateManager.SaveTemplate(template,
                new List<TemplateAreaView> { new TemplateAreaView() },
                new List<TemplateDatasView> { new TemplateDatasView(), new TemplateDatasView() });
            Assert.Single(TemplateManager.GetTemplateArea(template.TemplateId));
            Assert.Equal(2, TemplateManager.GetTemplateData(template.TemplateId).Count);
            Assert.Null(TemplateManager.GetTemplate(-1));
        }

        [Fact]
        public void Helpers_FriendlyUrl_Like_DataSourceValues()
        {
            // The text is lowercased, Turkish letters fold to ASCII (Ü to u, Ç to c, ı to i), "!"
            // is dropped, and spaces become hyphens.
            Assert.Equal("yeni-urun-cikti-2024", new ConvertHelper().ConvertToFriendlyUrl("Yeni Ürün Çıktı! 2024"));

            // Like treats "*" as a wildcard, ignores case and anchors at both ends, so "sayfa*"
            // fails on text starting with "Ana". "." and the characters "+", "(" match only
            // themselves. A null string matches "*".
            Assert.True("Ana Sayfa".Like("ana*"));
            Assert.True("Ana Sayfa".Like("*SAYFA"));
            Assert.False("Ana Sayfa".Like("sayfa*"));
            Assert.False("Ana Sayfa".Like("Ana.Sayfa"));
            Assert.True("C++ (yeni)".Like("c++ (*"));
            Assert.True(((string)null).Like("*"));

            var parameters = new NameValueCollection { { "id", "42" }, { "none", "null" } };
            // Only a string starting with "$" counts as a parameter; plain text and numbers do
            // not.
            Assert.True("$id".IsParmetric(parameters));
            Assert.False("id".IsParmetric(parameters));
            Assert.False(42.IsParmetric(parameters));
            // "$id" looks up the "id" key. A missing key and a stored text "null" both give null.
            // A value that is not a parameter returns its ToString, and a null value gives null.
            Assert.Equal("42", "$id".ToValue(parameters));
            Assert.Null("$missing".ToValue(parameters));
            Assert.Null("$none".ToValue(parameters));
            Assert.Equal("7", 7.ToValue(parameters));
            Assert.Null(((object)null).ToValue(parameters));

            // Trace: "a, b, " has 6 characters, and dropping the last 2 leaves "a, b". On an empty
            // builder the result stays empty.
            Assert.Equal("a, b", new StringBuilder("a, b, ").TrimLast(2).ToString());
            Assert.Equal("", new StringBuilder().TrimLast(2).ToString());
        }

        [Fact]
        public void Deletes_LeafPageSucceeds_UnknownModuleOrRoleReportZero_RemovedRoleGrantsNoModules()
        {
            // A page without children deletes and then reads back as null.
            var leaf = NewPage(null, 1);
            Assert.True(PageManager.Delete(leaf));
            Assert.Null(PageManager.GetPageById(leaf.Id));

            // Unknown ids delete nothing and report 0.
            Assert.Equal(0, ModuleManager.DeleteModule(Guid.NewGuid()));
            Assert.Equal(0, RoleManager.DeleteRole(Guid.NewGuid()));

            var user = NewUser();
            var role = NewRole();
            AddUserRole(user.Id, role.Id);
            var module = ModuleManager.InsertModule(new ModuleViewModel { Name = Unique("menu"), Alias = Unique("m") });
            ModuleManager.InsertSiteModuleRole(new SiteModuleRoleViewModel { RoleId = role.Id, ModuleId = module.Id });
            Assert.Single(ModuleManager.GetModulesByUserId(user.Id));

            // After the soft delete, the user's menu is empty, so a deactivated role grants no
            // modules.
            RoleManager.DeleteRole(role.Id);
            Assert.Empty(ModuleManager.GetModulesByUserId(user.Id));
        }
    }
}
