/*
 * Data access for the site's structure: applications, site languages and the page tree, in which
 * each page points to its parent through ParentPageId and siblings are read in their Order. The
 * page queries filter by language, parent or activity and map the results to view models through
 * ToModel, except the lookup by full path and the domain list, which return entities.
 */
using System;
using System.Collections.Generic;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL
{
    public class ApplicationBSO : BaseBSO<Application>
    {
    }

    public class SiteMapLastUpdateBSO : BaseBSO<SiteMapLastUpdate>
    {
    }

    public class SiteLanguageBSO : BaseBSO<SiteLanguage>
    {
        public List<SiteLanguageViewModel> GetAllActive()
        {
            // Only active languages, in Id order.
            return GetList(l => l.IsActive, l => l.Id).ToModel<SiteLanguage, SiteLanguageViewModel>();
        }
    }

    public class PageBSO : BaseBSO<Page>
    {
        // The ancestors of the page, root first.
        public List<PageViewModel> GetParentPage(int pageId)
        {
            // Each step is a separate query that follows ParentPageId upward, and inserting at
            // index 0 puts the root first; the starting page itself is not included. Example: for
            // page 7 whose parent 4 has the root 1 as parent, the result is [1, 4]; a parent row
            // that is missing ends the walk there.
            var parents = new List<Page>();
            var page = Find(p => p.Id == pageId);
            while (page != null && page.ParentPageId != null)
            {
                var parentId = page.ParentPageId.Value;
                page = Find(p => p.Id == parentId);
                if (page != null)
                {
                    parents.Insert(0, page);
                }
            }
            return parents.ToModel<Page, PageViewModel>();
        }

        public List<PageViewModel> GetPageBySiteLanguageId(int siteLanguageId)
        {
            return GetList(p => p.SiteLanguageId == siteLanguageId, p => p.Order).ToModel<Page, PageViewModel>();
        }

        public Page GetPageByFullPath(string fullPath)
        {
            // Returns the first match, or null when no page has this path.
            return Find(p => p.FullPath == fullPath);
        }

        // The root pages: one per domain.
        public List<Page> GetAllDomains()
        {
            return GetList(p => p.ParentPageId == null, p => p.Order);
        }

        public List<PageViewModel> GetChildPage(int parentPageId)
        {
            return GetList(p => p.ParentPageId == parentPageId, p => p.Order).ToModel<Page, PageViewModel>();
        }

        public List<PageViewModel> GetAllActiveBySiteLanguageId(int siteLanguageId)
        {
            return GetList(p => p.SiteLanguageId == siteLanguageId && p.IsActive, p => p.Order).ToModel<Page, PageViewModel>();
        }

        // The children of parentPageId (the root pages when null), in the language when given.
        // No page permission exists in the schema, so userId restricts nothing.
        public List<PageViewModel> GetChildPages(int? siteLanguageId, int? parentPageId, Guid userId)
        {
            // EF6 by default translates equality with a nullable variable so that a null matches
            // null, so a null parentPageId selects the pages with no parent.
            return GetList(p => p.ParentPageId == parentPageId && (siteLanguageId == null || p.SiteLanguageId == siteLanguageId), p => p.Order)
                .ToModel<Page, PageViewModel>();
        }
    }

    public class PagePluginBSO : BaseBSO<PagePlugin>
    {
        public List<PagePluginViewModel> GetPagePluginByPageId(int pageId)
        {
            return GetList(p => p.PageId == pageId, p => p.Id).ToModel<PagePlugin, PagePluginViewModel>();
        }
    }

    public class PagePluginPropertyBso : BaseBSO<PagePluginProperty>
    {
    }
}
