/*
 * Reads and writes pages, page plugins and page plugin properties through PageBSO, PagePluginBSO
 * and PagePluginPropertyBso, opening one disposable BSO per call. Page, plugin and property
 * updates take and return database entities directly. Plugin and property inserts map a view model
 * into a new entity with InjectFrom and copy the generated Id back into it. Lookups by id fill a
 * new view model from the found entity, and page and plugin lookups return null when nothing
 * matches. Deleting a page also deletes its direct children through the same BSO instance.
 */
using MCMS.BOL;
using MCMS.Common.Extension;
using MCMS.Common.Helper;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;

namespace BLL
{
    public class PageManager
    {
        public static PageViewModel GetPageById(int id)
        {
            using (var pageBso = new PageBSO())
            {
                // Page ids here are int, while modules and roles use Guid keys.
                Page page = pageBso.Find<Page>(x => x.Id == id);

                if (page == null) return null;

                PageViewModel model = new PageViewModel();
                model.InjectFrom(page);
                return model;
            }
        }

        public static Page Update(Page page)
        {
            using (PageBSO pageBso = new PageBSO())
            {
                // The same entity is returned on success; null means Update reported no affected
                // rows.
                if (pageBso.Update(page) > 0)
                {
                    return page;
                }
                return null;
            }
        }

        public static Page Insert(Page page)
        {
            using (PageBSO pageBso = new PageBSO())
            {
                // As with Update, the caller's own entity is returned and not read again.
                if (pageBso.Insert(page) > 0)
                {
                    return page;
                }
                return null;
            }
        }

        /// <summary>
        /// Deletes the page, then every page whose ParentPageId equals its Id. The method returns
        /// false if the first delete fails; otherwise it returns the result of the child delete.
        /// The predicate matches only direct children, not deeper descendants.
        /// </summary>
        public static bool Delete(Page page)
        {
            bool returnObj = false;
            using (PageBSO pageBso = new PageBSO())
            {
                returnObj = pageBso.Delete(page);

                // Children are deleted only after the parent delete reports true, so this method
                // never touches them when the parent delete fails.
                if (returnObj)
                {
                    returnObj = pageBso.Delete(x => x.ParentPageId == page.Id);
                }
            }
            return returnObj;
        }

        public static List<PageViewModel> GetChildPageByParentPageId(int parentPageId)
        {
            using (PageBSO pageBso = new PageBSO())
            {
                return pageBso.GetChildPage(parentPageId);
            }
        }


        public static List<PageViewModel> GetAllActiveBySiteLanguageId(int siteLanguageId)
        {
            using (var pageBso = new PageBSO())
            {
                return pageBso.GetAllActiveBySiteLanguageId(siteLanguageId);
            }
        }

        public static List<PageViewModel> GetChildPages(int? siteLanguageId, int? parentPageId, Guid userId)
        {
            using (var pageBso = new PageBSO())
            {
                // Both filters are nullable and passed through as given; PageBSO.GetChildPages
                // decides how a null value is handled.
                return pageBso.GetChildPages(siteLanguageId, parentPageId, userId);
            }
        }

        public static List<PagePluginViewModel> GetPagePluginByPageId(int pageId)
        {
            using (var pagePluginBso = new PagePluginBSO())
            {
                return pagePluginBso.GetPagePluginByPageId(pageId);
            }
        }

        public static PagePluginViewModel InsertPagePlugin(PagePluginViewModel pagePluginViewModel)
        {
            using (var pagePluginBso = new PagePluginBSO())
            {
                PagePlugin pagePlugin = new PagePlugin();
                pagePlugin.InjectFrom(pagePluginViewModel);
                // On success the generated Id is written into the caller's view model, which is
                // returned instead of a record read again.
                if (pagePluginBso.Insert(pagePlugin) > 0)
                {
                    pagePluginViewModel.Id = pagePlugin.Id;
                    return pagePluginViewModel;
                }
                else
                {
                    return null;
                }
            }
        }

        public static PagePluginViewModel GetPagePluginById(int id)
        {
            using (var pagePluginBso = new PagePluginBSO())
            {
                // The model is created before the lookup and thrown away when no plugin has this
                // id.
                var model = new PagePluginViewModel();
                var obj = pagePluginBso.Find<PagePlugin>(i => i.Id == id);
                if (obj == null)
                    return null;
                model.InjectFrom(obj);
                return model;
            }
        }


        public static List<PagePluginPropertyViewModel> GetPagePluginProperty(int pagePluginId)
        {
            using (var pagePluginPropertyBso = new PagePluginPropertyBso())
            {
                // Returns every property row whose PagePluginId matches, mapped to view models
                // with ToModel.
                return pagePluginPropertyBso.GetList(i => i.PagePluginId == pagePluginId).ToModel<PagePluginProperty, PagePluginPropertyViewModel>();
            }
        }

        public static PagePlugin UpdatePagePlugin(PagePlugin entity)
        {
            using (var pagePluginBso = new PagePluginBSO())
            {
                if (pagePluginBso.Update(entity) > 0)
                    return entity;
                return null;
            }
        }

        public static PagePluginPropertyViewModel GetPagePluginPropertyById(int pagePluginPropertyId)
        {
            using (var pagePluginPropertyBso = new PagePluginPropertyBso())
            {
                var model = new PagePluginPropertyViewModel();
                // The found property is copied into the new model with InjectFrom.
                var pagePluginProperty = pagePluginPropertyBso.Find<PagePluginProperty>(i => i.Id == pagePluginPropertyId);
                model.InjectFrom(pagePluginProperty);
                return model;
            }
        }

        public static PagePluginProperty UpdatePagePluginProperty(PagePluginProperty entity)
        {
            using (var pagePluginPropertyBso = new PagePluginPropertyBso())
            {
                if (pagePluginPropertyBso.Update(entity) > 0)
                    return entity;
                return null;
            }
        }

        public static bool DeletePagePlugşn(PagePluginViewModel pagePlugin)
        {
            using (var pagePluginBso = new PagePluginBSO())
            {
                var entity = new PagePlugin();
                entity.InjectFrom(pagePlugin);
                // A detached entity is built from the view model and deleted. This method does
                // nothing with the plugin's property rows.
                return pagePluginBso.Delete(entity);
            }
        }

        public static PagePluginPropertyViewModel InsertPagePluginProperty(PagePluginPropertyViewModel pagePluginPropertyViewModel)
        {
            using (var pagePluginPropertyBso = new PagePluginPropertyBso())
            {
                var pagePluginProperty = new PagePluginProperty();
                pagePluginProperty.InjectFrom(pagePluginPropertyViewModel);
                // This runs after InjectFrom, so the current local time replaces any UpdateDate
                // copied from the view model.
                pagePluginProperty.UpdateDate = DateTime.Now;
                if (pagePluginPropertyBso.Insert(pagePluginProperty) > 0)
                {
                    pagePluginPropertyViewModel.Id = pagePluginProperty.Id;
                    return pagePluginPropertyViewModel;
                }
                return null;
            }
        }
    }
}
