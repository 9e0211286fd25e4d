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
            using (var T = new TemplatesBSO())
            {
                T.InsertUpdateTemplate(temp, tempareas, tempdatas);
            }
        }


        public static List<TemplateDatasView> GetTemplateData(int TemplateId)
        {
            using (var T = new TemplateDatasBSO())
            {
                return T.GetTemplateData(TemplateId);
            }

        }


        public static TemplatesView GetTemplate(int TemplateId)
        {
            using (var T = new TemplatesBSO())
            {
                return T.GetTemplate(TemplateId);
            }

        }

        public static List<TemplateAreaView> GetTemplateArea(int TemplateId)
        {
            using (var T = new TemplateAreaBSO())
            {
                return T.GetTemplateArea(TemplateId);
            }

        }




    }
}
