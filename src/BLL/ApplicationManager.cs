/*
 * Reads and saves the single application record, copying values between the stored Application
 * entity and ApplicationViewModel by matching property names through ValueInjecter.
 */
using System.Linq;
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Models.DbModels;
using Omu.ValueInjecter;

namespace BLL
{
    public class ApplicationManager
    {
        public static ApplicationViewModel GetApplication()
        {
            using (var applicationBso = new ApplicationBSO())
            {
                // Only the first stored record is used; when none exists the caller gets null.
                var bleApplication = applicationBso.GetAll().FirstOrDefault();
                if (bleApplication == null)
                    return null;
                var applicationModel = new ApplicationViewModel();
                applicationModel.InjectFrom(bleApplication);

                return applicationModel;
            }
        }

        public static ApplicationViewModel Update(ApplicationViewModel application)
        {
            using (var applicationBso = new ApplicationBSO())
            {
                var bleApplication = new Application();
                bleApplication.InjectFrom(application);

                // When the update affects at least one row, the caller gets back the same view
                // model it passed in; otherwise null.
                if (applicationBso.Update(bleApplication) > 0)
                    return application;
                return null;
            }
        }
    }
}
