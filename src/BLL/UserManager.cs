/*
 * Handles user accounts and role assignments. Each method opens a UserBSO or UserRoleBSO for one
 * call, copies between User or UserRole entities and view models with InjectFrom, and disposes the
 * BSO. Account lookups also load the user's role-site list from the same UserBSO before setting
 * Status. Write methods return the caller's own view model on success and null on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Extension;

namespace BLL
{
    public class UserManager
    {
        #region User Manager

        public static AccountViewModel LogOn(string username, string password)
        {
            AccountViewModel retModel = null;
            try
            {
                retModel = new AccountViewModel();
                using (var userBso = new UserBSO())
                {
                    // A user matches only when Slug equals the user name and Password equals the
                    // given password value.
                    var user = userBso.Find(c => c.Slug == username && c.Password == password);
                    // No match yields a model with Status false and no User; exceptions from the
                    // BSO reach the caller unchanged through the rethrow below.
                    if (user == null)
                    {
                        retModel.Status = false;
                        return retModel;
                    }
                    var userModel = new UserViewModel();
                    userModel.InjectFrom(user);
                    retModel.User = userModel;
                    // Role-site data is fetched with the same open BSO, before Status is set to
                    // true.
                    retModel.UserRoleSites = userBso.GetByUserId(user.Id);
                    retModel.Status = true;
                    return retModel;
                }
            }
            catch (Exception)
            {

                throw;
            }

        }

        public static AccountViewModel GetAccountByUserName(string userName)
        {
            var retModel = new AccountViewModel();
            using (var userBso = new UserBSO())
            {
                var user = userBso.Find(c => c.Slug == userName);
                // Unlike LogOn, an unknown name returns the model without touching Status, User or
                // UserRoleSites.
                if (user == null)
                    return retModel;

                var userModel = new UserViewModel();
                userModel.InjectFrom(user);
                retModel.User = userModel;

                if (retModel.User == null)
                {
                    retModel.Status = false;
                    return retModel;
                }

                retModel.UserRoleSites = userBso.GetByUserId(retModel.User.Id);
                retModel.Status = true;

                return retModel;
            }
        }

        public static UserViewModel Insert(UserViewModel user)
        {
            using (var bso = new UserBSO())
            {
                var model = new User();
                model.InjectFrom(user);
                // An insert count above zero means success; the entity's Id after the insert is
                // then copied back onto the caller's model, which is returned.
                if (bso.Insert(model) > 0)
                {
                    user.Id = model.Id;
                    return user;
                }

                return null;
            }

        }

        public static UserViewModel Update(UserViewModel user)
        {
            using (var bso = new UserBSO())
            {
                var model = new User();
                model.InjectFrom(user);
                // The same instance passed in is returned on success, so the caller sees no values
                // read back from the store.
                if (bso.Update(model) > 0)
                {
                    return user;
                }

                return null;
            }

        }

        public static UserViewModel GetUserByUserId(Guid id)
        {
            using (var bso = new UserBSO())
            {
                var model = bso.Find(c => c.Id == id);
                if (model == null)
                {
                    return null;
                }
                var userModel = new UserViewModel();
                userModel.InjectFrom(model);
                return userModel;
            }
        }

        public static List<UserViewModel> GetAll()
        {
            using (var bso = new UserBSO())
            {
                // All rows are loaded with ToList before mapping; Cast is needed because
                // InjectFrom returns object.
                return bso.GetAll().ToList().Select(x => new UserViewModel().InjectFrom(x)).Cast<UserViewModel>().ToList();
            }
        }

        public static List<UserViewModel> GetUserByCriteria(bool isActive, string userName)
        {
            using (var bso = new UserBSO())
            {
                // isActive always filters; a null or empty userName drops the name filter,
                // otherwise Slug must equal it. Example: (true, null) gives every active user,
                // while (false, "x") gives only an inactive user with Slug x.
                return bso.GetAll(user => user.IsActive == isActive && (String.IsNullOrEmpty(userName) || (user.Slug == userName))).ToList().Select(x => new UserViewModel().InjectFrom(x)).Cast<UserViewModel>().ToList();
            }
        }

        #endregion

        #region User Role 

        public static List<UserRoleViewModel> GetUserRolesByUserId(Guid id)
        {
            using (var bso = new UserRoleBSO())
            {
                return bso.GetByUserId(id);
            }
        }


        public static UserRoleViewModel InsertUserRole(UserRoleViewModel userRole)
        {
            using (var bso = new UserRoleBSO())
            {
                var model = new UserRole();
                model.InjectFrom(userRole);
                // CreateDate is assigned again from the view model after the injection.
                model.CreateDate = userRole.CreateDate;
                if (bso.Insert(model) > 0)
                {
                    return userRole;
                }

                return null;
            }

        }

        public static int UserRoleDelete(Guid id)
        {
            using (var userRoleBso = new UserRoleBSO())
            {
                try
                {
                    // The result is 1 when Delete returns without throwing and 0 on any exception;
                    // it is not a row count.
                    userRoleBso.Delete(x => x.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static UserRoleViewModel GetUserRoleById(Guid id)
        {

            using (var userRoleBso = new UserRoleBSO())
            {
                var returnModel = new UserRoleViewModel();
                var obj = userRoleBso.Find(x => x.Id == id);
                // A missing role assignment gives null rather than an empty model.
                if (obj == null)
                    return null;
                returnModel.InjectFrom(obj);
                return returnModel;
            }
        }

        public static int DeleteUserRoleByRoleId(Guid roleId)
        {
            using (var userRoleBso = new UserRoleBSO())
            {
                try
                {
                    // The predicate is on RoleId, so every assignment of that role is targeted at
                    // once; the 1 or 0 result follows the same rule as UserRoleDelete.
                    userRoleBso.Delete(x => x.RoleId == roleId);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        #endregion


    }
}
