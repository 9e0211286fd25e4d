/*
 * Gives static read access to pages, site languages and the site map stamp. Each method opens its
 * own BSO in a using block, queries it, maps entities into view models with ValueInjecter's
 * InjectFrom or the ToModel extension, and disposes the BSO before returning. No state is shared
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;

namespace BLL
{
    public class SiteManager
    {
        #region SiteLanguage Manager

        public static SiteLanguageViewModel GetSiteLanguageById(int id)
        {
            using (var bso = new SiteLanguageBSO())
            {
                var model = new SiteLanguageViewModel();
                var siteLanguage = bso.Find(x => x.Id == id);
                model.InjectFrom(siteLanguage);
                return model;
            }
        }


        #endregion

        #region Page Manager

        public static List<PageViewModel> GetAllActiveBySiteLanguageId(int siteLanguageId)
        {
            using (var pageBso = new PageBSO())
            {
                // Only active pages of the given language are returned; published state is not
                // checked here.
                return pageBso.GetList(x => x.SiteLanguageId == siteLanguageId && x.IsActive == true).ToModel<Page, PageViewModel>();
            }
        }

        public static int GetCountPage(int parentPageId)
        {
            using (var bso = new PageBSO())
            {
                // Counts every child of the parent, whether active or not.
                return bso.CountOfRecord(x => x.ParentPageId == parentPageId);
            }
        }

        public static PageViewModel GetFirstChildPage(int parentPageId)
        {
            using (var pageBso = new PageBSO())
            {
                // Children must be both active and published; the one with the lowest Order comes
                // first.
                var model = pageBso.GetList(x => x.ParentPageId == parentPageId && x.IsActive == true && x.IsPublished == true)
                                   .OrderBy(o => o.Order)
                                   .FirstOrDefault();
                var pageViewModel = new PageViewModel();
                pageViewModel.InjectFrom(model);
                return pageViewModel;
            }
        }

        public static List<PageViewModel> GetActivePages()
        {
            using (var pageBso = new PageBSO())
            {
                return pageBso.GetList(x => x.IsActive == true).ToModel<Page, PageViewModel>();
            }
        }

        #endregion

        #region Site Language Manager

        public static List<SiteLanguageViewModel> GetActiveSiteLanguages()
        {
            using (var bso = new SiteLanguageBSO())
            {
                return bso.GetAllActive();
            }
        }

        #endregion

        #region Site Map Manager

        public static SiteMapLastUpdateViewModel GetSiteMapLastUpdate()
        {
            using (var bso = new SiteMapLastUpdateBSO())
            {
                var model = new SiteMapLastUpdateViewModel();
                // The first row returned is used, and no ordering is applied.
                var siteMapLastUpdate = bso.GetAll().ToList().FirstOrDefault();
                model.InjectFrom(siteMapLastUpdate);
                return model;
            }
        }

        #endregion

        #region Page Manager

        public static List<PageViewModel> GetParentPage(int pageId)
        {
            using (var bso = new PageBSO())
            {
                // Both page queries in this region delegate entirely to PageBSO and return its
                // view models as they are.
                return bso.GetParentPage(pageId);
            }
        }

        public static List<PageViewModel> GetPageBySiteLanguageId(int siteLanguageId)
        {
            using (var bso = new PageBSO())
            {
                return bso.GetPageBySiteLanguageId(siteLanguageId);
            }
        }

        #endregion


        public static SiteLanguageViewModel GetSiteLanguagesBySlug(string slug)
        {
            using (var siteLanguageBso = new SiteLanguageBSO())
            {
                // A null or whitespace-only slug is replaced by null, so the search matches a
                // language whose Slug is null; any other slug is compared untrimmed, e.g. " en"
                // stays " en".
                var obj = siteLanguageBso.Find(i => i.Slug == (((slug == null) || (slug.Trim() == String.Empty)) ? null : slug));
                var siteLanguage = new SiteLanguageViewModel();
                siteLanguage.InjectFrom(obj);
                return siteLanguage;
            }
        }

        public static PageViewModel GetPageByFullPath(string fullPath)
        {
            var ret = new PageViewModel();
            using (var pageBso = new PageBSO())
            {
                var dbRet = pageBso.GetPageByFullPath(fullPath);
                // A missing page gives null to the caller instead of a view model.
                if (dbRet == null)
                    return null;
                ret.InjectFrom(dbRet);
            }
            return ret;

        }

        public static List<PageViewModel> GetAllDomains()
        {
            List<PageViewModel> returnModel = null;
            using (var pagebso = new PageBSO())
            {
                var dbReturn = pagebso.GetAllDomains();
                if (dbReturn == null)
                    return null;
                foreach (var page in dbReturn)
                {
                    // The list is created only on the first element, so both a null result and an
                    // empty sequence from the BSO give null here.
                    if (returnModel == null)
                        returnModel = new List<PageViewModel>();
                    // InjectFrom returns object, hence the cast back to PageViewModel.
                    returnModel.Add(new PageViewModel().InjectFrom(page) as PageViewModel);
                }
            }

            return returnModel;

        }
    }
}
