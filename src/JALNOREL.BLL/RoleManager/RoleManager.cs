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
                return roleBso.GetAll(x => x.IsActive == true).ToList().Select(x => new RoleViewModel().InjectFrom(x)).Cast<RoleViewModel>().ToList();
            }
        }
        public static List<RoleViewModel> GetAllRoles()
        {
            using (var roleBso = new RoleBSO())
            {
                return roleBso.GetAll().ToList().Select(x => new RoleViewModel().InjectFrom(x)).Cast<RoleViewModel>().ToList();
            }
        }

        public static RoleViewModel GetRoleById(Guid id)
        {
            using (var cm = new RoleBSO())
            {
                var ut = cm.Find<Role>(x => x.Id == id);
                if (ut == null)
                    return null;
                RoleViewModel model = new RoleViewModel();
                model.InjectFrom(ut);
                return model;
            }
        }

        public static RoleViewModel InsertRole(RoleViewModel role)
        {
            using (RoleBSO contentType = new RoleBSO())
            {

                Role roleModelModel = new Role();
                roleModelModel.InjectFrom(role);

                if (contentType.Insert(roleModelModel) > 0)
                {
                    role.Id = roleModelModel.Id;
                    return role;

                }
                return null;
            }
        }

        public static RoleViewModel UpdateRole(RoleViewModel role)
        {
            using (RoleBSO roleBso = new RoleBSO())
            {

                Role roleModelModel = new Role();
                roleModelModel.InjectFrom(role);

                if (roleBso.Update(roleModelModel) > 0)
                {

                    return role;

                }
                return null;
            }
        }

        public static int DeleteRole(Guid id)
        {
            using (RoleBSO contentType = new RoleBSO())
            {
                Role roleModelModel = new Role();
                roleModelModel.InjectFrom(GetRoleById(id));

                try
                {
                    roleModelModel.IsActive = false;
                    return contentType.Update(roleModelModel) > 0 ? 1 : 0;

                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static bool ControlSlug(string slug, Guid id)
        {
            using (RoleBSO cb = new RoleBSO())
            {
                var c = cb.Find<Role>(x => x.Slug == slug);

                if (c != null)
                {
                    if (c.Id == id)
                        return false;
                    else
                        return true;
                }
                return false;
            }
        }
    }
}
