/*
 * Passes template reads and saves to their BSOs, opening and disposing one BSO per call; areas and
 * data are read by template id through separate BSOs.
 */
using System.Collections.Generic;
using MCMS.BOL.Template;
using MCMS.Common.Models.ViewModels;
using MCMS.BOL;
using MCMS.Common.Models.DbModels;


namespace BLL
{
    public class TemplateManager
    {
        public static void SaveTemplate(TemplatesView temp, List<TemplateAreaView> tempareas, List<TemplateDatasView> tempdatas)
        {
            using (var bso = new TemplatesBSO())
            {
                // The template, its areas and its data are handed over together in a single call.
                bso.InsertUpdateTemplate(temp, tempareas, tempdatas);
            }
        }


        public static List<TemplateDatasView> GetTemplateData(int TemplateId)
        {
            using (var bso = new TemplateDatasBSO())
            {
                // Results come straight from the BSO without further mapping.
                return bso.GetTemplateData(TemplateId);
            }

        }


        public static TemplatesView GetTemplate(int TemplateId)
        {
            using (var bso = new TemplatesBSO())
            {
                return bso.GetTemplate(TemplateId);
            }

        }

        public static List<TemplateAreaView> GetTemplateArea(int TemplateId)
        {
            using (var bso = new TemplateAreaBSO())
            {
                return bso.GetTemplateArea(TemplateId);
            }

        }




    }
}
