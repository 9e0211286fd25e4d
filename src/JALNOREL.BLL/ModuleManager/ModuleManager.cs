/*
 * Maps module records, and the records that link modules to roles, between view models and
 * database entities, with ModuleBSO and ModuleRoleBSO doing the storage. Each static method opens
 * its own BSO in a using block, so calls share no state and every data object is disposed before
 * the method returns. Writes copy matching properties into a new entity with InjectFrom, and reads
 * copy the found entity back into a new view model. Insert and update report failure as null; the
 * delete methods return 0 on failure and 1 when the delete call returned normally.
 */
using System;
using System.Collections.Generic;
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Extension;
using System.Linq.Expressions;

namespace BLL
{
    public class ModuleManager
    {  
        public static ModuleViewModel InsertModule(ModuleViewModel module)
        {
            using (ModuleBSO moduleBso = new ModuleBSO())
            {

                Module moduleDbModel = new Module();
                moduleDbModel.InjectFrom(module);
                // Insert returns a count, and anything above zero counts as success. The Id left
                // on the entity after the insert is copied back, so the caller's view model
                // carries the stored key.
                if (moduleBso.Insert(moduleDbModel) > 0)
                {
                    module.Id = moduleDbModel.Id;
                    return module;

                }
                return null;
            }
        }

        public static ModuleViewModel UpdateModule(ModuleViewModel module)
        {
            using (ModuleBSO moduleBso = new ModuleBSO())
            {

                Module moduleDbModel = new Module();
                moduleDbModel.InjectFrom(module);

                // On success the caller's own view model is returned unchanged; it is not read
                // again after the update.
                if (moduleBso.Update(moduleDbModel) > 0)
                {

                    return module;

                }
                return null;
            }
        }


        public static int DeleteModule(Guid moduleId)
        {
            using (ModuleBSO moduleBso = new ModuleBSO())
            {

                Module moduleDbModel = new Module();
                // The entity to delete is rebuilt from a fresh lookup by id instead of from caller
                // data, so its properties match what is stored.
                moduleDbModel.InjectFrom(GetModuleById(moduleId));
                // Any exception from Delete is swallowed and reported as 0, and the removed row
                // count is never checked.
                try
                {
                    moduleBso.Delete(moduleDbModel);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }

            }
        }

        public static ModuleViewModel GetModuleById(Guid id)
        {
            using (var bso = new ModuleBSO())
            {
                // A missing id returns null rather than an empty view model.
                Module moduleDbModel = bso.Find<Module>(c => c.Id == id);
                if (moduleDbModel == null)
                    return null;
                ModuleViewModel model = new ModuleViewModel();
                model.InjectFrom(moduleDbModel);
                return model;
            }
        }


        public static List<ModuleViewModel> GetAllModuleHierarchical()
        {
            using (ModuleBSO moduleBso = new ModuleBSO())
            {

                return moduleBso.GetAllModuleHierarchical();

            }
        }

        public static List<ModuleViewModel> GetModulesByUserId(Guid userId)
        {
            using (ModuleBSO moduleBso = new ModuleBSO())
            {

                // The entities that ModuleBSO returns for the user are mapped to view models
                // through ToModel.
                return moduleBso.GetModulesByUserId(userId).ToModel<Module, ModuleViewModel>();

            }
        }

        public static SiteModuleRoleViewModel InsertSiteModuleRole(SiteModuleRoleViewModel siteModuleRole)
        {
            using (var moduleRoleBso = new ModuleRoleBSO())
            {
                RoleModule roleModule = new RoleModule();
                roleModule.InjectFrom(siteModuleRole);

                // The view model's fields are copied onto a new RoleModule. The result is then
                // read again by the new Id, so the caller gets the record as ModuleRoleBSO
                // projects it, not the input.
                if (moduleRoleBso.Insert(roleModule) > 0)
                {
                    return moduleRoleBso.GetSiteModuleRoleById(roleModule.Id);
                }
                return null;
            }
        }

        public static SiteModuleRoleViewModel UpdateSiteModuleRole(SiteModuleRoleViewModel siteModuleRole)
        {
            using (var moduleRoleBso = new ModuleRoleBSO())
            {
                RoleModule roleModule = new RoleModule();
                roleModule.InjectFrom(siteModuleRole);
                if (moduleRoleBso.Update(roleModule) > 0)
                {
                    // After a successful update the record is read again by Id, the same way
                    // InsertSiteModuleRole does.
                    return moduleRoleBso.GetSiteModuleRoleById(roleModule.Id);
                }
                return null;
            }
        }

        public static int DeleteSiteModuleRole(Guid id)
        {
            using (var moduleRoleBso = new ModuleRoleBSO())
            {

                try
                {
                    // The row is removed by a predicate on Id without loading it first; the result
                    // follows the same 1/0 convention as DeleteModule.
                    moduleRoleBso.Delete(i => i.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static List<SiteModuleRoleViewModel> GetRoleByModuleId(Guid moduleId)
        {
            using (var moduleRoleBso = new ModuleRoleBSO())
            {
                return moduleRoleBso.GetRoleByModuleId(moduleId);
            }
        }

        public static int DeleteModuleByName(string name)
        {
            using (var moduleBso = new ModuleBSO())
            {

                try
                {
                    // Name.Equals matches every module with exactly this name. A result of 1 does
                    // not say how many rows, if any, were removed.
                    moduleBso.Delete(i => i.Name.Equals(name));
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static List<ModuleViewModel> GetModuleByName(string name)
        {
            using (var moduleBso = new ModuleBSO())
            {
                // The result is a list because more than one module can share a name.
                return moduleBso.GetList(i => i.Name.Equals(name)).ToModel<Module, ModuleViewModel>();
            }
        }

        public static List<ModuleViewModel> GetModuleByAlias(string alias)
        {
            using (var moduleBso = new ModuleBSO())
            {
                return moduleBso.GetList(i => i.Alias.Equals(alias)).ToModel<Module, ModuleViewModel>();
            }
        }

        public static int DeleteModuleByAlias(string alias)
        {
            using (var moduleBso = new ModuleBSO())
            {

                try
                {
                    // Works like DeleteModuleByName but matches on Alias, so every module with
                    // this alias is targeted.
                    moduleBso.Delete(i => i.Alias.Equals(alias));
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
    }
}
