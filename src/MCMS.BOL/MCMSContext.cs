using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL
{
    // EF6 configured in code, so that the host's config needs only the connection string "MCMSContext".
    public class MCMSConfiguration : DbConfiguration
    {
        public MCMSConfiguration()
        {
            SetProviderFactory(SqlProviderServices.ProviderInvariantName, SqlClientFactory.Instance);
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
            // The schema comes from Database/Schema.sql and list tables are created at run time: no initializer.
            SetDatabaseInitializer<MCMSContext>(null);
        }
    }

    [DbConfigurationType(typeof(MCMSConfiguration))]
    public class MCMSContext : DbContext
    {
        public MCMSContext()
            : base("name=MCMSContext")
        {
            // Entities are used after their BSO is disposed.
            Configuration.LazyLoadingEnabled = false;
            Configuration.ProxyCreationEnabled = false;
        }

        public DbSet<ListColumn> ListColumns { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The raw SQL names the tables in the singular.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();

            modelBuilder.Entity<Application>();
            modelBuilder.Entity<SiteMapLastUpdate>();
            modelBuilder.Entity<MList>().ToTable("List");
            modelBuilder.Entity<ListColumn>().HasRequired(c => c.List).WithMany().HasForeignKey(c => c.ListId);
            modelBuilder.Entity<ListRelation>();
            modelBuilder.Entity<ListPermission>();
            modelBuilder.Entity<ListWorkflow>().ToTable("ListWorkFlow");
            modelBuilder.Entity<Content>();
            modelBuilder.Entity<Task>();
            modelBuilder.Entity<TaskHistory>();
            modelBuilder.Entity<Role>();
            modelBuilder.Entity<UserRole>();
            modelBuilder.Entity<Module>();
            modelBuilder.Entity<RoleModule>();
            // [User] is a list table: its int Id is the list row, the user's Guid is the item's ContentId.
            modelBuilder.Entity<User>().Property(u => u.Id).HasColumnName("ContentId");
            modelBuilder.Entity<SiteLanguage>();
            modelBuilder.Entity<Page>();
            modelBuilder.Entity<PagePlugin>();
            modelBuilder.Entity<PagePluginProperty>();
            modelBuilder.Entity<DataSource>();
            modelBuilder.Entity<DataSourceParameter>();
            modelBuilder.Entity<TemplatesView>().HasKey(t => t.TemplateId).ToTable("Templates");
            modelBuilder.Entity<TemplateAreaView>().ToTable("TemplateArea");
            modelBuilder.Entity<TemplateDatasView>().ToTable("TemplateDatas");
        }
    }
}
