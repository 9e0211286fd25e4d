using System;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL
{
    public class TaskBSO : BaseBSO<Task>
    {
        // One page (1-based) of the tasks that match, newest first; a null filter restricts nothing.
        public TaskListViewModel GetTasksByCriteria(int page, int pageSize, Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            var tasks = Query(userId, roleId, isTerminated, taskType)
                .OrderByDescending(t => t.Id)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();
            return new TaskListViewModel { TaskList = tasks.ToModel<Task, TaskViewModel>() };
        }

        public int GetTaskCountByCriteria(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            return Query(userId, roleId, isTerminated, taskType).Count();
        }

        // userId: the task's assignee; roleId: the role of the task's current workflow step.
        private IQueryable<Task> Query(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            IQueryable<Task> tasks = Set;
            if (userId != null)
            {
                tasks = tasks.Where(t => t.AssignedTo == userId);
            }
            if (roleId != null)
            {
                var workflows = Context.Set<ListWorkflow>();
                tasks = tasks.Where(t => workflows.Any(w => w.Id == t.WfId && w.RoleId == roleId.Value));
            }
            if (isTerminated != null)
            {
                tasks = tasks.Where(t => t.IsTerminated == isTerminated.Value);
            }
            if (taskType != null)
            {
                tasks = tasks.Where(t => t.TaskType == taskType.Value);
            }
            return tasks;
        }
    }

    public class TaskHistoryBSO : BaseBSO<TaskHistory>
    {
        // Records an action on the task's current step and bundle. The actor is createBy, else the task's
        // assignee, else its last updater; it must be a [User].ContentId (the item history joins on it).
        public void InsertTaskHistoryFromTask(TaskViewModel task, int actionType, Guid? createBy = null)
        {
            Insert(new TaskHistory
            {
                TaskId = task.Id,
                WfId = task.WfId,
                ActionType = actionType,
                BundleGuid = task.BundleGuid,
                CreateBy = createBy ?? task.AssignedTo ?? task.UpdateBy,
                CreateDate = DateTime.Now
            });
        }
    }
}
