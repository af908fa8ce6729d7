/*
 * Entity Framework context for the organization, account and deployment data. Besides the DbSet
 * tables, OnModelCreating pulls more entity types into the model through Entity<T>(), adds unique
 * indexes that scope most names to their deployment or parent, and gives AccountOrganization its
 * composite key. A duplicate value on any unique index makes SaveChanges throw a DbUpdateException
 * instead of saving.
 */
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

#nullable disable

namespace Aldator.Modules.WebService.DataLayer.EfCode
{
    public class DataContext : DbContext
    {
        private readonly IConfiguration _configuration;
        
        /// <summary>
        /// Only these types get DbSet properties. Module, Connection, Widget, Query and the other
        /// types named only in OnModelCreating are still mapped, because calling Entity&lt;T&gt;()
        /// there adds them to the model.
        /// </summary>
        public DbSet<Organization> Organizations { get; set; }
        public DbSet<Account> Accounts { get; set; }
        public DbSet<AccountOrganization> AccountOrganizations { get; set; }
        public DbSet<Deployment> Deployments { get; set; }
        public DbSet<ApiKey> ApiKeys { get; set; }

        public DbSet<AiAssistant> AiAssistants { get; set; }
        public DbSet<UiSettings> UiSettings { get; set; }

        public DbSet<DataExporter> DataExporters { get; set; }

        public DbSet<AiNotification> AiNotifications { get; set; }

        public DbSet<DeploymentResource> DeploymentResources { get; set; }

        /// <summary>
        /// Takes provider options through DbContextOptions, so the database provider and connection
        /// are chosen where the context is registered, not here.
        /// </summary>
        public DataContext(DbContextOptions<DataContext> options, IConfiguration configuration)
            : base(options)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Runs once, when EF Core first builds the model for this type, and the result is cached,
        /// so schema changes made here reach the database only through migrations or schema
        /// creation. Scoped indexes allow a name to be reused elsewhere: two deployments in
        /// organization 5 cannot both be named "ingest", but organizations 5 and 6 may each have
        /// one. Modules, connections, exporters, widgets and queries follow the same rule within
        /// one deployment.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // AccountOrganization needs the explicit HasKey below because it has no Id or
            // AccountOrganizationId property, so EF Core's key convention finds no key and model
            // building would fail. Its InvitationCode index is unique, so one invitation code
            // resolves to one membership. The AiNotification index is not unique, so repeated
            // notifications with equal values are allowed.
            base.OnModelCreating(modelBuilder);
            
            // Configure unique index for Organization.OrgName
            modelBuilder.Entity<Organization>()
                .HasIndex(o => o.OrgName)
                .IsUnique();

            // Configure unique index for Organization.ExternalId
            modelBuilder.Entity<Organization>()
                .HasIndex(o => o.ExternalId)
                .IsUnique();

            // Configure unique index for Account.AccountName
            modelBuilder.Entity<Account>()
                .HasIndex(a => a.AccountName)
                .IsUnique();


            // Configure unique index for Deployment by OrganizationId and Name
            modelBuilder.Entity<Deployment>()
                .HasIndex(d => new { d.OrganizationId, d.Name })
                .IsUnique();

            // Configure unique index for Deployment by  ExternalId
            modelBuilder.Entity<Deployment>()
                .HasIndex(d => new { d.ExternalId })
                .IsUnique();

            //Configure unique index for DeploymentModule by DeploymentId and Name
            modelBuilder.Entity<Module>()
                .HasIndex(tm => new { tm.DeploymentId, tm.Name })
                .IsUnique();

            //Configure unique index for Connection by DeploymentId and ConnectionName
            modelBuilder.Entity<Connection>()
                .HasIndex(c => new { c.DeploymentId, c.ConnectionName })
                .IsUnique();

            //Configure unique index for connection parameter by ConnectionId and ParameterName
            modelBuilder.Entity<ConnectionParameter>()
                .HasIndex(cp => new { cp.ConnectionId, cp.ParameterName })
                .IsUnique();

            //Configure unique index for Data Exporter by DeploymentId and DataExporterName
            modelBuilder.Entity<DataExporter>()
                .HasIndex(c => new { c.DeploymentId, c.DataExporterName })
                .IsUnique();

            //Configure unique index for data exporter parameter by DataExporterId and ParameterName
            modelBuilder.Entity<DataExporterParameter>()
                .HasIndex(cp => new { cp.DataExporterId, cp.ParameterName })
                .IsUnique();

            //Configure unique index for Widgets by DeploymentId and WidgetName
            modelBuilder.Entity<Widget>()
                .HasIndex(w => new { w.DeploymentId, w.WidgetName })
                .IsUnique();

            //Configure unique index for Queries by DeploymentId and QueryName
            modelBuilder.Entity<Query>()
                .HasIndex(q => new { q.DeploymentId, q.QueryName })
                .IsUnique();

            //Configure unique index for ApiKeys by KeyValue            
            modelBuilder.Entity<ApiKey>()
                .HasIndex(ak => new { ak.KeyValue })
                .IsUnique();

            //Configure unique index for assistant by DeploymentId and AiAssistantId
            modelBuilder.Entity<AiAssistant>()
                .HasIndex(ai => new { ai.DeploymentId, ai.AiAssistantId})
                .IsUnique();

            //Configure unique index for settings by DeploymentId and UiSettingsId
            modelBuilder.Entity<UiSettings>()
                .HasIndex(s => new { s.DeploymentId, s.UiSettingsId })
                .IsUnique();

            //Configure unique index for resource files by ModuleId and ResourceFileType
            modelBuilder.Entity<ResourceFile>()
                .HasIndex(rf => new { rf.ModuleId, rf.ResourceFileType })
                .IsUnique();

            //Configure unique index for resource files by ModulePackageId and ResourceFileType
            modelBuilder.Entity<ResourceFile>()
                .HasIndex(rf => new { rf.ModulePackageId, rf.ResourceFileType })
                .IsUnique();

            //Configure unique index for digital twins by DigitalTwinName and DeploymentId
            modelBuilder.Entity<DigitalTwinMetadata>()
                .HasIndex(dt => new { dt.DigitalTwinName, dt.DeploymentId })
                .IsUnique();

            //Configure unique index for deployment resources by DeploymentId and DeploymentResourceId
            modelBuilder.Entity<DeploymentResource>()
                .HasIndex(dr => new { dr.DeploymentId, dr.DeploymentResourceId })
                .IsUnique();
                      

            // Configure composite primary key for AccountOrganization
            modelBuilder.Entity<AccountOrganization>()
                .HasKey(ao => new { ao.AccountId, ao.OrganizationId });

            // Configure index on InvitationCode for faster lookups during invitation acceptance
            modelBuilder.Entity<AccountOrganization>()
                .HasIndex(ao => new { ao.InvitationCode })
                .IsUnique();
            
            //Configure index for AiNotifications by AiNotificationId, ModuleName and Timestamp
            modelBuilder.Entity<AiNotification>()
                .HasIndex(n => new { n.AiNotificationId, n.ModuleName, n.Timestamp });
        }

    }
}
