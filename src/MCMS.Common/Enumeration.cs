namespace Models.Enum
{
    public enum DataSourceType
    {
        Sql = 0,
        StoredProcedure = 1
    }
}

namespace MCMS.Common.Models.Enumeration
{
    // TaskManager answers Editable/Locked; ListManager asks for TakeOver/Editing: one value each.
    public enum ListItemTaskStatus
    {
        Editable = 1,
        TakeOver = Editable,
        Readonly = 2,
        Locked = 3,
        Editing = Locked,
        LockedByOthers = 4
    }

    // Stored in Task.TaskType.
    public enum TaskType
    {
        Add = 1,
        Edit = 2,
        Delete = 3,
        UnPublish = 4
    }

    // Stored in TaskHistory.ActionType; ListManager's raw SQL reads ActionType=2 as the take-over.
    public enum TaskActionType
    {
        Create = 1,
        TakeOver = 2,
        InsertLang = 3,
        UpdateBundle = 4,
        Approved = 5,
        AutoFinished = 6,
        DeleteLang = 7,
        Reject = 8
    }

    /// <summary>
    /// Kept equal to TaskActionType.TakeOver (2), so the two cast into each other.
    /// </summary>
    public enum TaskOperationType
    {
        TakeOver = (int)TaskActionType.TakeOver
    }

    // ListColumnViewModel.RowState holds a name of this enum.
    public enum ColumnState
    {
        /// <summary>
        /// Renaming a member breaks rows that hold the old name.
        /// </summary>
        Unchanged,
        NewTable,
        Added,
        Modified,
        Deleted
    }
}
