/*
 * Business-service classes over the user, role and module entities, each built on BaseBSO for one
 * entity type. Queries filter by user or module id and run when ToList is called. Results become
 * view models either through ToModel or by copying matching properties with ValueInjecter's
 * InjectFrom. ModuleBSO also turns the flat module set into a depth-first ordered list, and it
 * joins a user's roles to their modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;

namespace MCMS.BOL
{
    public class UserBSO : BaseBSO<User>
    {
        // The user's role assignments (AccountViewModel.UserRoleSites).
        public List<UserRoleViewModel> GetByUserId(Guid userId)
        {
            // Reads UserRole through Context rather than this class's own User set. ToList loads
            // the rows before ToModel maps them, and a user with no roles yields an empty list.
            return Context.Set<UserRole>().Where(r => r.UserId == userId).ToList().ToModel<UserRole, UserRoleViewModel>();
        }
    }

    public class UserRoleBSO : BaseBSO<UserRole>
    {
        public List<UserRoleViewModel> GetByUserId(Guid userId)
        {
            // Applies the same filter as UserBSO.GetByUserId, but through the base GetList on this
            // class's own UserRole set.
            return GetList(r => r.UserId == userId).ToModel<UserRole, UserRoleViewModel>();
        }
    }

    public class RoleBSO : BaseBSO<Role>
    {
    }

    public class ModuleBSO : BaseBSO<Module>
    {
        // Every module, each parent followed by its children (depth first, by name).
        public List<ModuleViewModel> GetAllModuleHierarchical()
        {
            // Sorting once here puts every sibling group in name order, because AddChildren keeps
            // the list order when it filters.
            var modules = Set.OrderBy(m => m.Name).ToList();
            var result = new List<ModuleViewModel>();
            // Starting at null takes the modules with no parent as roots, and a module whose
            // ParentId matches no module is never reached, so it is left out. For example, roots A
            // and B with child C under A give A, C, B.
            AddChildren(modules, null, result);
            return result;
        }

        // The modules granted to the user's active roles.
        public List<Module> GetModulesByUserId(Guid userId)
        {
            var userRoles = Context.Set<UserRole>();
            var roles = Context.Set<Role>();
            var roleModules = Context.Set<RoleModule>();
            // Distinct keeps a module only once when several of the user's active roles grant it.
            return (from userRole in userRoles
                    join role in roles on userRole.RoleId equals role.Id
                    join roleModule in roleModules on role.Id equals roleModule.RoleId
                    join module in Set on roleModule.ModuleId equals module.Id
                    where userRole.UserId == userId && role.IsActive
                    select module).Distinct().ToList();
        }

        private static void AddChildren(List<Module> modules, Guid? parentId, List<ModuleViewModel> result)
        {
            // Every call scans the whole list, and there is one call per module plus the root
            // call, so n modules cost about n squared checks.
            foreach (var module in modules.Where(m => m.ParentId == parentId))
            {
                // InjectFrom returns object, hence the cast. It copies Id, ParentId, Name and
                // Alias, the properties the two types share.
                result.Add((ModuleViewModel)new ModuleViewModel().InjectFrom(module));
                AddChildren(modules, module.Id, result);
            }
        }
    }

    public class ModuleRoleBSO : BaseBSO<RoleModule>
    {
        public SiteModuleRoleViewModel GetSiteModuleRoleById(Guid id)
        {
            var roleModule = Find(r => r.Id == id);
            // A missing row gives null rather than an exception.
            return roleModule == null ? null : (SiteModuleRoleViewModel)new SiteModuleRoleViewModel().InjectFrom(roleModule);
        }

        public List<SiteModuleRoleViewModel> GetRoleByModuleId(Guid moduleId)
        {
            return GetList(r => r.ModuleId == moduleId).ToModel<RoleModule, SiteModuleRoleViewModel>();
        }
    }
}
