/*
 * Keeps the user view model given at construction and exposes its Guid Id.
 */
using System;
using MCMS.Common.Models.ViewModels;

namespace BLL.Helpers
{
    public class UserHelper
    {
        private UserViewModel _user;
        public UserHelper(UserViewModel user)
        {
            _user = user;
        }

        public Guid Id()
        {
            return _user.Id;
        }
    }
}
