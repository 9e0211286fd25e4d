/*
 * Manages workflow tasks that lock a list content item to one user. An item's status comes from
 * its TaskId and that task's assignee. CreateNewTask goes ahead only when that status is Editable:
 * it either claims the existing unassigned task or inserts a new one at the list's first workflow
 * step, as long as the user holds that step's role. TakeOver wraps this. It generates a bundle
 * guid, links the task to the content, marks the bundle as live, takes a version copy and records
 * a TakeOver history entry. The other methods page, count, fetch and save tasks.
 */
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using System;
using System.Linq;
using Omu.ValueInjecter;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;

namespace BLL
{
    public class TaskManager
    {
        public static TaskListViewModel GetTasksByCriteria(int page, int pageSize, Guid? userId, Guid? roleId, bool? IsTerminated, int? taskType, string defaultLanguage)
        {
            using (var bso = new TaskBSO())
            {
                var taskListModel = bso.GetTasksByCriteria(page, pageSize, userId, roleId, IsTerminated, taskType);
                foreach (var item in taskListModel.TaskList)
                {
                    // The site language is resolved from the slug for every task. Its ContentId
                    // picks which language row of the list item supplies the title.
                    var siteLanguage = SiteManager.GetSiteLanguagesBySlug(defaultLanguage);
                    var listItem = ListManager.GetListItemByListIdContentIdSitelanguageId(item.ListId, item.ContentId, siteLanguage.ContentId);

                    // The task's Title is replaced by the list item's "Title" field in the
                    // requested language.
                    item.Title = listItem["Title"];
                }
 
                return taskListModel;
            }
        }
        /// <summary>
        /// Uses the same filters as GetTasksByCriteria but no paging, so it suits computing page
        /// counts.
        /// </summary>
        public static int GetTaskCountByCriteria(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            using (var bso = new TaskBSO())
            {
                return bso.GetTaskCountByCriteria(userId, roleId, isTerminated, taskType);
            }
        }

        public static TaskViewModel NewTask(int listId, Guid bundleGuid, Guid userId, TaskType taskType, Guid contentId)
        {
            using (var bso = new TaskBSO())
            {
                // The step with the lowest Order is the entry step; a list with no workflow steps
                // gets no task.
                var workflow = ListManager.GetListWorkflowsByListId(listId).OrderBy(w => w.Order).FirstOrDefault();
                if (workflow == null)
                    return null;
                var roles = UserManager.GetUserRolesByUserId(userId);
                // The user must hold the role assigned to that first step; otherwise no task is
                // created.
                if (!(roles.Exists(r => r.RoleId == workflow.RoleId)))
                    return null;

                var taskModel = new TaskViewModel();
                var bleTask = new Task();
                bleTask.ListId = listId;
                bleTask.WfId = workflow.Id;
                bleTask.BundleGuid = bundleGuid;
                bleTask.AssignedTo = userId;
                // Each timestamp calls DateTime.Now separately, so the assigned, create and update
                // times can differ by a few ticks.
                bleTask.AssignedDate = DateTime.Now;
                bleTask.TaskType = (int)taskType;
                bleTask.IsTerminated = false;
                bleTask.CreateBy = userId;
                bleTask.CreateDate = DateTime.Now;
                bleTask.UpdateBy = userId;
                bleTask.UpdateDate = DateTime.Now;
                bleTask.ContentId = contentId;

                // A positive insert result counts as success, and only then is the entity mapped
                // into the returned model.
                if (bso.Insert(bleTask) > 0)
                {
                    taskModel.InjectFrom(bleTask);           
                    return taskModel;
                }
                return null;
            }
            
        }

        public static TaskViewModel CreateNewTask(int listId, Guid contentId, Guid bundleGuid, Guid userId, TaskType taskType)
        {

            // Only Editable continues. Readonly, Locked, LockedByOthers and a null status all end
            // with null.
            var itemTaskStatus = GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);
            if (itemTaskStatus != ListItemTaskStatus.Editable)
                return null;

            var roles = UserManager.GetUserRolesByUserId(userId);
            using (var bso = new TaskBSO())
            {
                ListWorkflowViewModel workflow = null;
                var content = ListManager.GetContentById(contentId);
                // A content item that already has a task is claimed by assigning that task, rather
                // than by creating another one.
                if (content.TaskId != null)
                {
                    var bleTask = bso.Find(t => t.Id == content.TaskId);
                    // An already assigned task cannot be claimed, and neither can a TaskId whose
                    // task no longer exists.
                    if (bleTask == null || bleTask.AssignedTo != null)
                        return null;
                    workflow = ListManager.GetListWorkflowById(bleTask.WfId);
                    // The user must hold the role of the task's current step, not the role of the
                    // list's first step.
                    if (!roles.Any(r => r.RoleId == workflow.RoleId))
                        return null;

                    bleTask.BundleGuid = bundleGuid;
                    bleTask.AssignedTo = userId;
                    bleTask.AssignedDate = DateTime.Now;
                    bleTask.UpdateBy = userId;
                    bleTask.UpdateDate = DateTime.Now;
                    bleTask.WfId = workflow.Id;

                    if (bso.Update(bleTask) != 0)
                    {
                        // The task is read back by id so the caller receives the stored values.
                        return GetTaskById(bleTask.Id);
                    }
                    return null;
                }
                else
                {
                    // With no task on the content, a new task starts at the list's first workflow
                    // step.
                    workflow = new ListWorkflowViewModel();
                    workflow.InjectFrom(ListManager.GetFirstWorkflow(listId));
                    if (!roles.Any(r => r.RoleId == workflow.RoleId))
                        return null;
                    var taskModel = new TaskViewModel();
                    var bleTask = new Task();
                    bleTask.ListId = listId;
                    bleTask.WfId = workflow.Id;
                    bleTask.BundleGuid = bundleGuid;
                    bleTask.AssignedTo = userId;
                    bleTask.AssignedDate = DateTime.Now;
                    bleTask.TaskType = (int)taskType;
                    bleTask.IsTerminated = false;
                    bleTask.CreateBy = userId;
                    bleTask.CreateDate = DateTime.Now;
                    bleTask.UpdateBy = userId;
                    bleTask.UpdateDate = DateTime.Now;
                    bleTask.ContentId = contentId;

                    if (bso.Insert(bleTask) > 0)
                    {
                        taskModel.InjectFrom(bleTask);
                        return taskModel;
                    }
                    return null;
                }
            }

        }
        
        public static TaskViewModel TakeOver(int listId, Guid contentId, Guid userId, TaskType taskType)
        {
            // One bundle guid ties together the task, the content's live bundle and the version
            // copy taken below.
            Guid bundleGuid = Guid.NewGuid();
            var taskModel = CreateNewTask(listId, contentId, bundleGuid, userId, taskType);
            if (taskModel == null)
                return null;

            var content = ListManager.GetContentById(contentId);
            if (content == null)
                return null;
            // The content now points at the new task, which is what later status checks read to
            // report it as locked.
            content.TaskId = taskModel.Id;
            content.LiveBundleGuid = bundleGuid;

            ListManager.UpdateContent(content);
            // The version copy is taken under the same bundle guid that was just stored as the
            // live bundle.
            ListManager.TakeVersionCopy(listId, contentId, bundleGuid);
            using (var taskHistoryBso = new TaskHistoryBSO())
            {
                // History is written from the returned task model with the TakeOver operation
                // type.
                taskHistoryBso.InsertTaskHistoryFromTask(taskModel, (int)TaskOperationType.TakeOver, null);
            }

            return taskModel;
        }

        /// <summary>
        /// Example: content whose task is assigned to another user gives LockedByOthers. An
        /// unassigned task gives Editable if the user holds the role of its step. Content with no
        /// task, or a null contentId, is judged against the list's first workflow step.
        /// </summary>
        public static ListItemTaskStatus? GetListItemTaskStatusByListIdContentIdUserId(int listId, Guid? contentId, Guid userId)
        {
            using (var taskbso = new TaskBSO())
            {
                var roles = UserManager.GetUserRolesByUserId(userId);
                if (contentId != null)
                {
                    var content = ListManager.GetContentById((Guid)contentId);
                    if (content.TaskId != null)
                    {
                        var bleTask = taskbso.Find(t => t.Id == content.TaskId);

                        if (bleTask != null && bleTask.AssignedTo != null && bleTask.AssignedTo != userId)
                            return ListItemTaskStatus.LockedByOthers;
                        if (bleTask != null && bleTask.AssignedTo != null && bleTask.AssignedTo == userId)
                            return ListItemTaskStatus.Locked;

                        // An unassigned task is open to anyone holding the role of its current
                        // workflow step.
                        if (bleTask != null && bleTask.AssignedTo == null)
                        {

                            var workFlow = ListManager.GetListWorkflowById(bleTask.WfId);
                            if (roles.Any(r => r.RoleId == workFlow.RoleId))
                                return ListItemTaskStatus.Editable;

                            return ListItemTaskStatus.Readonly;
                        }
                    }
                    else
                    {
                        // With no task yet, access follows the first step's role; a list without
                        // workflows is Readonly.
                        var workFlow = ListManager.GetFirstWorkflow(listId);
                        if (workFlow != null && roles.Any(r => r.RoleId == workFlow.RoleId))
                            return ListItemTaskStatus.Editable;

                        return ListItemTaskStatus.Readonly;
                    }
                }

                else
                {
                    // A null contentId is a new item, so only the list's first workflow step
                    // decides.
                    var workFlow = ListManager.GetFirstWorkflow(listId);
                    if (workFlow != null && roles.Any(r => r.RoleId == workFlow.RoleId))
                        return ListItemTaskStatus.Editable;

                    return ListItemTaskStatus.Readonly;
                }

                // This is reached only when the content's TaskId refers to a task that cannot be
                // found.
                return null;
            }
        }

        public static TaskViewModel GetTaskById(int id)
        {
            using (var bso = new TaskBSO())
            {
                var bleTask = bso.Find(t => t.Id == id);
                if (bleTask == null)
                    return null;

                // The fields are copied one by one into a new view model.
                return new TaskViewModel
                {
                    Id = bleTask.Id,
                    ListId = bleTask.ListId,
                    WfId = bleTask.WfId,
                    TaskType = bleTask.TaskType,
                    BundleGuid = bleTask.BundleGuid,
                    AssignedTo = bleTask.AssignedTo,
                    AssignedDate = bleTask.AssignedDate,
                    IsTerminated = bleTask.IsTerminated,
                    CreateBy = bleTask.CreateBy,
                    CreateDate = bleTask.CreateDate,
                    UpdateBy = bleTask.UpdateBy,
                    UpdateDate = bleTask.UpdateDate,
                    ContentId = bleTask.ContentId
                };
            }
        }
        /// <summary>
        /// Builds a new Task entity entirely from the view model, so every field, the Id included,
        /// comes from the caller. Returns the row count reported by Update.
        /// </summary>
        public static int UpdateFromViewModel(TaskViewModel taskViewModel)
        {
            //mapping
            var bleTask = new Task();
            bleTask.InjectFrom(taskViewModel);

            using (var bso = new TaskBSO())
            {
                return bso.Update(bleTask);
            }
        }

    }
}
