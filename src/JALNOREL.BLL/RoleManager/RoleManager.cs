/*
 * Manages roles through RoleBSO, opening a new BSO for each call and mapping between Role and
 * RoleViewModel with InjectFrom. Deleting a role is a soft delete that clears IsActive, which is
 * the flag GetActiveRoles filters on. ControlSlug reports whether a slug is already taken by a
 * different role.
 */
using MCMS.BOL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Omu.ValueInjecter;
using System.Data.Entity;

namespace BLL
{
    public class RoleManager
    {
        public static List<RoleViewModel> GetActiveRoles()
        {
            using (var roleBso = new RoleBSO())
            {
                // ToList runs the query before the in-memory mapping. InjectFrom returns object,
                // so Cast turns the results back into RoleViewModel.
                return roleBso.GetAll(x => x.IsActive == true).ToList().Select(x => new RoleViewModel().InjectFrom(x)).Cast<RoleViewModel>().ToList();
            }
        }
        public static List<RoleViewModel> GetAllRoles()
        {
            using (var roleBso = new RoleBSO())
            {
                // The list includes inactive, soft-deleted roles.
                return roleBso.GetAll().ToList().Select(x => new RoleViewModel().InjectFrom(x)).Cast<RoleViewModel>().ToList();
            }
        }

        public static RoleViewModel GetRoleById(Guid id)
        {
            using (var roleBso = new RoleBSO())
            {
                var role = roleBso.Find<Role>(x => x.Id == id);
                if (role == null)
                    return null;
                RoleViewModel model = new RoleViewModel();
                model.InjectFrom(role);
                return model;
            }
        }

        public static RoleViewModel InsertRole(RoleViewModel role)
        {
            using (RoleBSO roleBso = new RoleBSO())
            {

                Role roleDbModel = new Role();
                roleDbModel.InjectFrom(role);

                if (roleBso.Insert(roleDbModel) > 0)
                {
                    role.Id = roleDbModel.Id;
                    return role;

                }
                return null;
            }
        }

        public static RoleViewModel UpdateRole(RoleViewModel role)
        {
            using (RoleBSO roleBso = new RoleBSO())
            {

                Role roleDbModel = new Role();
                roleDbModel.InjectFrom(role);

                if (roleBso.Update(roleDbModel) > 0)
                {

                    return role;

                }
                return null;
            }
        }

        public static int DeleteRole(Guid id)
        {
            using (RoleBSO roleBso = new RoleBSO())
            {
                Role roleDbModel = new Role();
                // The role is loaded through GetRoleById so every stored field is kept and only
                // IsActive changes.
                roleDbModel.InjectFrom(GetRoleById(id));

                try
                {
                    roleDbModel.IsActive = false;
                    // Returns 1 when the update touched at least one row, and 0 when it touched
                    // none or threw.
                    return roleBso.Update(roleDbModel) > 0 ? 1 : 0;

                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// True means a different role already uses the slug. False means the slug is free or
        /// belongs to the role with this id, so a role being edited may keep its own slug. Example:
        /// if role A holds slug "news", A's id gives false and any other id gives true.
        /// </summary>
        public static bool ControlSlug(string slug, Guid id)
        {
            using (RoleBSO roleBso = new RoleBSO())
            {
                var role = roleBso.Find<Role>(x => x.Slug == slug);

                if (role != null)
                {
                    if (role.Id == id)
                        return false;
                    else
                        return true;
                }
                return false;
            }
        }
    }
}
