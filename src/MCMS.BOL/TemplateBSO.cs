/*
 * Stores page templates as one TemplatesView row with child TemplateAreaView and TemplateDatasView
 * rows that point to it through TemplateId. InsertUpdateTemplate writes the template and replaces
 * its children wholesale in one transaction; the other two BSOs read the children back in Id
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL.Template
{
    public class TemplatesBSO : BaseBSO<TemplatesView>
    {
        public TemplatesView GetTemplate(int templateId)
        {
            return Find(t => t.TemplateId == templateId);
        }

        // Inserts the template (TemplateId 0) or updates it, then replaces its areas and data rows, in one transaction.
        public void InsertUpdateTemplate(TemplatesView template, List<TemplateAreaView> areas, List<TemplateDatasView> datas)
        {
            InTransaction(() =>
            {
                // Insert and Update each call SaveChanges at once, so a new template's key is set
                // on the entity before the children are stamped with it.
                if (template.TemplateId == 0)
                {
                    Insert(template);
                }
                else
                {
                    Update(template);
                }
                var areaSet = Context.Set<TemplateAreaView>();
                var dataSet = Context.Set<TemplateDatasView>();
                // The old children are deleted and the given lists added in one SaveChanges, so
                // the stored rows end up exactly as passed; empty lists remove them all.
                areaSet.RemoveRange(areaSet.Where(a => a.TemplateId == template.TemplateId).ToList());
                dataSet.RemoveRange(dataSet.Where(d => d.TemplateId == template.TemplateId).ToList());
                foreach (var area in areas)
                {
                    // Each child is stamped with the template's id, overriding whatever TemplateId
                    // it carried.
                    area.TemplateId = template.TemplateId;
                    areaSet.Add(area);
                }
                foreach (var data in datas)
                {
                    data.TemplateId = template.TemplateId;
                    dataSet.Add(data);
                }
                Context.SaveChanges();
            });
        }
    }

    public class TemplateAreaBSO : BaseBSO<TemplateAreaView>
    {
        public List<TemplateAreaView> GetTemplateArea(int templateId)
        {
            return GetList(a => a.TemplateId == templateId, a => a.Id);
        }
    }

    public class TemplateDatasBSO : BaseBSO<TemplateDatasView>
    {
        public List<TemplateDatasView> GetTemplateData(int templateId)
        {
            return GetList(d => d.TemplateId == templateId, d => d.Id);
        }
    }
}
