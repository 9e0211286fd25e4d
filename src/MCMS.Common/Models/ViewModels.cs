/*
 * Data-transfer classes for the UI and services. Most mirror one entity member for member, so
 * InjectFrom and ToModel can copy between them. Several add members with no entity counterpart;
 * these stay at their defaults after a copy and must be filled by the caller. Others, such as
 * AccountViewModel, TaskListViewModel, KeyValue, DataTypeViewModel and the template views, are
 * composites or lookups with no single entity behind them.
 */
using System;
using System.Collections.Generic;

namespace MCMS.Common.Models.ViewModels
{
    public class ApplicationViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class SiteMapLastUpdateViewModel
    {
        public int Id { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }

    public class RoleViewModel
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        public bool IsActive { get; set; }
    }

    public class ModuleViewModel
    {
        /// <summary>
        /// Filled from Module by ModuleBSO. There is no Children member, so in
        /// GetAllModuleHierarchical's flat list ParentId is the only link between rows.
        /// </summary>
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    public class SiteModuleRoleViewModel
    {
        /// <summary>
        /// Has the same members as RoleModule, and ModuleRoleBSO fills it either by id or by
        /// module.
        /// </summary>
        public Guid Id { get; set; }
        public Guid RoleId { get; set; }
        public Guid ModuleId { get; set; }
    }

    public class UserViewModel
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        public string Password { get; set; }
        public bool IsActive { get; set; }
    }

    public class UserRoleViewModel
    {
        /// <summary>
        /// Produced by both UserBSO.GetByUserId and UserRoleBSO.GetByUserId, which apply the same
        /// filter.
        /// </summary>
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid RoleId { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class AccountViewModel
    {
        /// <summary>
        /// There is no constructor, so User and UserRoleSites start null and Status starts false.
        /// </summary>
        public bool Status { get; set; }
        public UserViewModel User { get; set; }
        public List<UserRoleViewModel> UserRoleSites { get; set; }
    }

    public class SiteLanguageViewModel
    {
        /// <summary>
        /// Carries Id, ContentId and Slug only. The entity's IsActive has no counterpart here and
        /// is not copied.
        /// </summary>
        public int Id { get; set; }
        public Guid ContentId { get; set; }
        public string Slug { get; set; }
    }

    public class PageViewModel
    {
        public int Id { get; set; }
        public int? ParentPageId { get; set; }
        public int SiteLanguageId { get; set; }
        public string FullPath { get; set; }
        public bool IsActive { get; set; }
        public bool IsPublished { get; set; }
        public int Order { get; set; }
    }

    public class PagePluginViewModel
    {
        public int Id { get; set; }
        public int PageId { get; set; }
    }

    public class PagePluginPropertyViewModel
    {
        public int Id { get; set; }
        public int PagePluginId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class ContentViewModel
    {
        public Guid Id { get; set; }
        public int? TaskId { get; set; }
        public Guid? LiveBundleGuid { get; set; }
        public bool IsLive { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class TaskViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public int WfId { get; set; }
        public int TaskType { get; set; }
        public Guid? BundleGuid { get; set; }
        public Guid? AssignedTo { get; set; }
        public DateTime? AssignedDate { get; set; }
        public bool IsTerminated { get; set; }
        public Guid CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdateBy { get; set; }
        public DateTime UpdateDate { get; set; }
        public Guid ContentId { get; set; }
        /// <summary>
        /// Title has no Task counterpart, so a copy from Task leaves it null for the caller to set.
        /// </summary>
        public string Title { get; set; }
    }

    public class TaskListViewModel
    {
        /// <summary>
        /// There is no constructor, so TaskList starts null rather than empty.
        /// </summary>
        public List<TaskViewModel> TaskList { get; set; }
    }

    public class ListViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Type { get; set; }
        public string TableName { get; set; }
        public bool IsVersionning { get; set; }
        public bool IsSystem { get; set; }
        public bool IsReadOnly { get; set; }
        public int SortOrder { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsActive { get; set; }
        public bool ContainsVariable { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdatedBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class ListColumnViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public string Title { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// OldFieldName, ColumnDataType and RowState have no ListColumn counterpart and stay unset
        /// after a copy. ColumnDataType holds a System.Type, not the int Type code.
        /// </summary>
        public string OldFieldName { get; set; }
        public int Type { get; set; }
        public Type ColumnDataType { get; set; }
        public string RowState { get; set; }
        public int DecimalDigitCount { get; set; }
        public bool IsMultiLanguage { get; set; }
        public bool IsUnique { get; set; }
        public bool IsUniquification { get; set; }
        public bool IsUnLimited { get; set; }
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public bool IsSystem { get; set; }
        public bool IsFilter { get; set; }
        public bool IsRequired { get; set; }
        public bool IsGrid { get; set; }
        public bool IsAutoGenerated { get; set; }
        public bool IsStoredInDb { get; set; }
        public string AutoGenerateColumnName { get; set; }
        public string AutoGenerateRegEx { get; set; }
        public string DefaultValue { get; set; }
        public string DefaultInsertValue { get; set; }
        public string DefaultUpdateValue { get; set; }
        public int SortOrder { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdatedBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class ListRelationViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public int ListColumnId { get; set; }
        public int RelatedListId { get; set; }
        /// <summary>
        /// Both extra strings have no ListRelation counterpart, so a copy leaves them null.
        /// </summary>
        public string ListColumnName { get; set; }
        public string RelatedListTableName { get; set; }
    }

    public class ListPermissionViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public Guid RoleId { get; set; }
        public bool AllowRead { get; set; }
        public bool AllowChange { get; set; }
        public bool AllowDelete { get; set; }
    }

    public class ListWorkflowViewModel
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public Guid RoleId { get; set; }
        public int Order { get; set; }
        public string Title { get; set; }
    }

    public class ListForeignKeyValueViewModel
    {
        /// <summary>
        /// Pairs a content Guid with a display string. No entity shown has exactly these members.
        /// </summary>
        public Guid ContentId { get; set; }
        public string Title { get; set; }
    }

    public class ListItemHistoryViewModel
    {
        /// <summary>
        /// Display strings sit beside CreateDate, ActionType and BundleGuid. None of the entities
        /// shown has this shape.
        /// </summary>
        public string ListWorkFlowTitle { get; set; }
        public string ListItemTitle { get; set; }
        public string UserName { get; set; }
        public DateTime CreateDate { get; set; }
        public int ActionType { get; set; }
        public Guid BundleGuid { get; set; }
    }

    public class ListVersionSiteLanguageViewModel
    {
        /// <summary>
        /// ContentId and BundleGuid may be null. SiteLanguageContentId always holds a Guid, which
        /// is Guid.Empty until set.
        /// </summary>
        public Guid? ContentId { get; set; }
        public Guid SiteLanguageContentId { get; set; }
        public string Title { get; set; }
        public Guid? BundleGuid { get; set; }
        public string SiteLanguageSlug { get; set; }
        public string Name { get; set; }
    }

    public class DataSourceViewModel
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Query { get; set; }
        public global::Models.Enum.DataSourceType DataSourceType { get; set; }
        public string StoredProcedureName { get; set; }
    }

    public class DataSourceParameterViewModel
    {
        public int Id { get; set; }
        public int DataSourceId { get; set; }
        public string Name { get; set; }
        public int DataType { get; set; }
        public string DefaultValue { get; set; }
        public bool IsOut { get; set; }
        public int LookupListId { get; set; }
        /// <summary>
        /// DefaultValueViewModel and ListViewModel have no DataSourceParameter counterpart and
        /// start null. DefaultValueModel pairs a string value with its own int DataType.
        /// </summary>
        public DefaultValueModel DefaultValueViewModel { get; set; }
        public DataSourceParameterListViewModel ListViewModel { get; set; }
    }

    public class DefaultValueModel
    {
        public int DataType { get; set; }
        public string Value { get; set; }
    }

    public class DataSourceParameterListViewModel
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class DataTypeViewModel
    {
        public string DataTypeName { get; set; }
        /// <summary>
        /// DataType is an int like the DataType members of DataSourceParameter and
        /// DefaultValueModel. Type holds a System.Type beside it, and DataTypeName holds a label.
        /// </summary>
        public int DataType { get; set; }
        public Type Type { get; set; }
    }

    public class KeyValue
    {
        /// <summary>
        /// Both sides are strings. No equality members are defined, so two pairs with equal text
        /// are still different objects.
        /// </summary>
        public string Key { get; set; }
        public string Value { get; set; }
    }

    // Templates: a template and its areas and data rows, keyed by TemplateId.
    public class TemplatesView
    {
        public int TemplateId { get; set; }
    }

    public class TemplateAreaView
    {
        public int Id { get; set; }
        /// <summary>
        /// Each area row and each data row has its own Id besides TemplateId, so several rows can
        /// share one template.
        /// </summary>
        public int TemplateId { get; set; }
    }

    public class TemplateDatasView
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
    }
}
