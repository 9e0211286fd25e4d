/*
 * Plain entity classes with settable properties and no behaviour. Keys are int or Guid. Nullable
 * members such as ParentId, TaskId and BundleGuid may hold no value. User references such as
 * CreatedBy, UpdateBy and AssignedTo are Guids, the same type as User.Id. The business-service
 * classes query these classes through Context.Set and copy them to view models property by
 * property.
 */
using System;

namespace MCMS.Common.Models.DbModels
{
    // Entities of the data layer (MCMS.BOL maps them with the fluent API).
    // Property names and types equal those of the view models that InjectFrom copies to and from.

    public class Application
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class SiteMapLastUpdate
    {
        public int Id { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }

    public class Role
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        /// <summary>
        /// ModuleBSO.GetModulesByUserId follows only roles with IsActive set. Clearing the flag
        /// therefore withdraws the role's modules from its users without removing any UserRole or
        /// RoleModule row.
        /// </summary>
        public bool IsActive { get; set; }
    }

    public class Module
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Null marks a top-level module. ModuleBSO.GetAllModuleHierarchical starts its walk from
        /// null and places each module after the one whose Id equals its ParentId.
        /// </summary>
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    public class RoleModule
    {
        /// <summary>
        /// One row per role-to-module grant, joined on RoleId and ModuleId by GetModulesByUserId. A
        /// duplicate row for the same pair is collapsed there by Distinct.
        /// </summary>
        public Guid Id { get; set; }
        public Guid RoleId { get; set; }
        public Guid ModuleId { get; set; }
    }

    public class User
    {
        public Guid Id { get; set; }
        public string Slug { get; set; }
        public string Password { get; set; }
        public bool IsActive { get; set; }
    }

    public class UserRole
    {
        public Guid Id { get; set; }
        /// <summary>
        /// UserId and RoleId are the keys the role and module queries join on. A user can have
        /// several rows, one per role, which is why GetByUserId returns a list.
        /// </summary>
        public Guid UserId { get; set; }
        public Guid RoleId { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class SiteLanguage
    {
        public int Id { get; set; }
        /// <summary>
        /// ContentId is a Guid and is the value the DefaultSiteLanguageId setting refers to, while
        /// Id is an int.
        /// </summary>
        public Guid ContentId { get; set; }
        public string Slug { get; set; }
        public bool IsActive { get; set; }
    }

    public class Page
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, unlike SiteLanguageId, so a page need not have a parent page.
        /// </summary>
        public int? ParentPageId { get; set; }
        public int SiteLanguageId { get; set; }
        public string FullPath { get; set; }
        public bool IsActive { get; set; }
        public bool IsPublished { get; set; }
        public int Order { get; set; }
    }

    public class PagePlugin
    {
        public int Id { get; set; }
        public int PageId { get; set; }
    }

    public class PagePluginProperty
    {
        public int Id { get; set; }
        public int PagePluginId { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class Content
    {
        public Guid Id { get; set; }
        /// <summary>
        /// TaskId and LiveBundleGuid may be null. IsLive and IsDeleted are separate flags, and
        /// neither one constrains the other here.
        /// </summary>
        public int? TaskId { get; set; }
        public Guid? LiveBundleGuid { get; set; }
        public bool IsLive { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Task
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        /// <summary>
        /// The class name Task matches System.Threading.Tasks.Task, so a file that imports both
        /// namespaces must qualify one of them. BundleGuid, AssignedTo and AssignedDate are
        /// nullable, while CreateBy and UpdateBy are always Guid values.
        /// </summary>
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
    }

    public class TaskHistory
    {
        public int Id { get; set; }
        public int TaskId { get; set; }
        public int WfId { get; set; }
        /// <summary>
        /// ActionType is a plain int with no enum defined beside it. TaskId is an int, the same
        /// type as Task.Id.
        /// </summary>
        public int ActionType { get; set; }
        public Guid? BundleGuid { get; set; }
        public Guid CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public class MList
    {
        /// <summary>
        /// The name MList does not clash with List&lt;T&gt; or with MCMS.Common.List.
        /// </summary>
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

    public class ListColumn
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        /// <summary>
        /// The only navigation property among these entities. ListColumnViewModel has no List
        /// member, so InjectFrom carries only ListId.
        /// </summary>
        public MList List { get; set; }
        public string Title { get; set; }
        public string FieldName { get; set; }
        public int Type { get; set; }
        public int DecimalDigitCount { get; set; }
        public bool IsMultiLanguage { get; set; }
        public bool IsUnique { get; set; }
        public bool IsUniquification { get; set; }
        public bool IsUnlimited { get; set; }
        /// <summary>
        /// Both bounds are nullable ints, so either one can be left unset with null.
        /// </summary>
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
        /// <summary>
        /// All three defaults are strings whatever the column's Type, so they are stored as text.
        /// </summary>
        public string DefaultValue { get; set; }
        public string DefaultInsertValue { get; set; }
        public string DefaultUpdateValue { get; set; }
        public int SortOrder { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public Guid UpdatedBy { get; set; }
        public DateTime UpdateDate { get; set; }
    }

    public class ListPermission
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        /// <summary>
        /// One row per list and role, with three separate allow flags. RoleId is a Guid like
        /// Role.Id, while ListId is an int like MList.Id.
        /// </summary>
        public Guid RoleId { get; set; }
        public bool AllowRead { get; set; }
        public bool AllowChange { get; set; }
        public bool AllowDelete { get; set; }
    }

    public class ListWorkflow
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        public Guid RoleId { get; set; }
        public int Order { get; set; }
        public string Title { get; set; }
    }

    public class ListRelation
    {
        public int Id { get; set; }
        public int ListId { get; set; }
        /// <summary>
        /// Links a column of one list (ListId, ListColumnId) to another list (RelatedListId).
        /// ListRelationViewModel adds a column name and a related table name, which InjectFrom
        /// leaves unset.
        /// </summary>
        public int ListColumnId { get; set; }
        public int RelatedListId { get; set; }
    }

    public class DataSource
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Query { get; set; }
        /// <summary>
        /// DataSourceType comes from the global Models.Enum namespace, outside the MCMS namespaces.
        /// </summary>
        public global::Models.Enum.DataSourceType DataSourceType { get; set; }
        public string StoredProcedureName { get; set; }
    }

    public class DataSourceParameter
    {
        public int Id { get; set; }
        /// <summary>
        /// Several parameters can share one DataSourceId. No key constraint is defined here for
        /// DataType, IsOut or LookupListId.
        /// </summary>
        public int DataSourceId { get; set; }
        public string Name { get; set; }
        public int DataType { get; set; }
        public string DefaultValue { get; set; }
        public bool IsOut { get; set; }
        public int LookupListId { get; set; }
    }
}
