/*
 * Describes the whole relational shape of DataContext on SQL Server: each entity's columns and SQL
 * types, its key, its unique and filtered indexes and its table name, then the foreign keys and
 * delete rules that link the entities. BuildModel fills one ModelBuilder in three passes. The
 * first pass declares scalar properties, keys, indexes and tables. The second pass reopens
 * dependents to attach them to principals. The third pass registers the principal-side navigations
 * that those relationships named. Relationships refer to entities, properties and navigations only
 * by string name, so a rename has to match in every pass. Almost every entity hangs from
 * Deployment, which hangs from Organization, so cascading deletes run down that tree.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Aldator.Modules.WebService.DataLayer.EfCode;

#nullable disable

namespace SqlServerMigrations.Migrations
{
    [DbContext(typeof(DataContext))]
    partial class DataContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// EF Core reads this model at design time and compares it with the model built from
        /// DataContext. The differences become the next migration, so an edit made here but not in
        /// the live model shows up as a schema change.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 128 matches SQL Server's limit on identifier length, so EF shortens any index, key
            // or constraint name it builds that would run longer.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the default strategy for generated integer keys. Each
            // ValueGeneratedOnAdd key below also calls UseIdentityColumn, so SQL Server assigns
            // the id on insert and EF reads it back after saving.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Account", b =>
                {
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("AccountId"));

                    // nvarchar(450) rather than nvarchar(max) because the column is indexed. SQL
                    // Server caps a nonclustered index key at 1700 bytes, but 450 UTF-16
                    // characters at two bytes each is 900 bytes, which also keeps within the
                    // 900-byte limit that clustered index keys have.
                    b.Property<string>("AccountName")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DisplayName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("AccountId");

                    // A plain unique index in SQL Server treats NULLs as equal and would allow
                    // only one account with no name. The IS NOT NULL filter lets any number of
                    // unnamed accounts exist while every non-null AccountName stays unique.
                    b.HasIndex("AccountName")
                        .IsUnique()
                        .HasFilter("[AccountName] IS NOT NULL");

                    b.ToTable("Accounts");
                });

            // Join entity between Account and Organization that carries per-membership data. It
            // has no identity column of its own; its key is the pair of foreign keys.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AccountOrganization", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("int");

                    b.Property<int>("OrganizationId")
                        .HasColumnType("int");

                    // Capped at 100 characters, which keeps the unique index below well inside the
                    // index key size limit.
                    b.Property<string>("InvitationCode")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<int>("InvitationStatus")
                        .HasColumnType("int");

                    b.Property<DateTime?>("InviteSent")
                        .HasColumnType("datetime2");

                    b.Property<int>("MembershipRole")
                        .HasColumnType("int");

                    // Composite primary key, so a given account links to a given organization at
                    // most once. AccountId leads, so this key also serves lookups of one account's
                    // organizations.
                    b.HasKey("AccountId", "OrganizationId");

                    // Memberships with a null code are unlimited. Two rows with the same non-null
                    // invitation code are rejected, so a code found here identifies exactly one
                    // account/organization pair.
                    b.HasIndex("InvitationCode")
                        .IsUnique()
                        .HasFilter("[InvitationCode] IS NOT NULL");

                    // Needed for lookups by organization and for the OrganizationId foreign key,
                    // because the primary key index starts with AccountId and cannot seek on
                    // OrganizationId alone.
                    b.HasIndex("OrganizationId");

                    b.ToTable("AccountOrganizations");
                });

            // One row per deployment holding switches and interval settings. Notifications below
            // point at it.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", b =>
                {
                    b.Property<int>("AiAssistantId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("AiAssistantId"));

                    b.Property<bool>("AiEnabled")
                        .HasColumnType("bit");

                    b.Property<bool>("ConsentGiven")
                        .HasColumnType("bit");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<int>("DetectionRefreshInterval")
                        .HasColumnType("int");

                    b.Property<int>("SaveAnomalyDataIntervalSec")
                        .HasColumnType("int");

                    b.HasKey("AiAssistantId");

                    // The unique index on DeploymentId is what makes the link to Deployment
                    // one-to-one: inserting a second assistant for the same deployment fails.
                    b.HasIndex("DeploymentId")
                        .IsUnique();

                    b.HasIndex("DeploymentId", "AiAssistantId")
                        .IsUnique();

                    b.ToTable("AiAssistants");
                });

            // Notification rows owned by an AiAssistant. Their text columns are all optional and
            // capped.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiNotification", b =>
                {
                    b.Property<int>("AiNotificationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("AiNotificationId"));

                    b.Property<int>("AiAssistantId")
                        .HasColumnType("int");

                    // AnomalyStartTime and Timestamp are stored as nullable bigint rather than a
                    // date type. Whatever numeric time scale the application writes is kept as a
                    // raw number, and the database applies no date checks.
                    b.Property<long?>("AnomalyStartTime")
                        .HasColumnType("bigint");

                    // nvarchar(4000) is the longest bounded nvarchar SQL Server allows. All six
                    // text columns here share that cap, and SQL Server rejects longer strings when
                    // the row is saved.
                    b.Property<string>("GroupName")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<string>("Message")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<string>("ModuleName")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<string>("Property")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<string>("QueryName")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<long?>("Timestamp")
                        .HasColumnType("bigint");

                    b.Property<int>("Type")
                        .HasColumnType("int");

                    b.Property<string>("WidgetName")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.HasKey("AiNotificationId");

                    // Index on the foreign key, used when loading an assistant's notifications and
                    // when cascading a delete into them.
                    b.HasIndex("AiAssistantId");

                    b.HasIndex("AiNotificationId", "ModuleName", "Timestamp");

                    b.ToTable("AiNotifications");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ApiKey", b =>
                {
                    b.Property<int>("ApiKeyId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ApiKeyId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    // Required and capped at 100 characters. Because the column is never null, the
                    // unique index below needs no filter and every row takes part in it.
                    b.Property<string>("KeyValue")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.HasKey("ApiKeyId");

                    b.HasIndex("DeploymentId");

                    // Unique across all deployments, not only within one, so a lookup by KeyValue
                    // finds at most one ApiKey row and therefore at most one deployment.
                    b.HasIndex("KeyValue")
                        .IsUnique();

                    b.ToTable("ApiKeys");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Connection", b =>
                {
                    b.Property<int>("ConnectionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ConnectionId"));

                    b.Property<string>("ConnectionName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<string>("Type")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("ConnectionId");

                    // Names are unique per deployment only: deployments 1 and 2 may each have a
                    // connection named X, but deployment 1 cannot have two. The index leads with
                    // DeploymentId, so it also serves the foreign key, and no separate
                    // DeploymentId index is declared.
                    b.HasIndex("DeploymentId", "ConnectionName")
                        .IsUnique();

                    // Table names are set explicitly and are not all plural (Connection, Module,
                    // Query beside Accounts, Deployments). Raw SQL has to use the names given to
                    // ToTable, not the entity names.
                    b.ToTable("Connection");
                });

            // Name/argument rows that belong to one Connection.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ConnectionParameter", b =>
                {
                    b.Property<int>("ConnectionParameterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ConnectionParameterId"));

                    b.Property<string>("Argument")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("ConnectionId")
                        .HasColumnType("int");

                    b.Property<string>("ParameterName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("ConnectionParameterId");

                    // A parameter name appears at most once per connection. ParameterName is
                    // required, so there is no null case to filter out, and the leading
                    // ConnectionId covers the foreign key.
                    b.HasIndex("ConnectionId", "ParameterName")
                        .IsUnique();

                    b.ToTable("ConnectionParameter");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter", b =>
                {
                    b.Property<int>("DataExporterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DataExporterId"));

                    b.Property<string>("DataExporterName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<string>("Type")
                        .HasColumnType("nvarchar(max)");

                    // Nullable, so an exporter can exist without any widget.
                    b.Property<int?>("WidgetId")
                        .HasColumnType("int");

                    b.HasKey("DataExporterId");

                    // WidgetId gets its own index because the unique index below leads with
                    // DeploymentId and cannot seek on WidgetId.
                    b.HasIndex("WidgetId");

                    // Exporter names are unique within a deployment. Leading with DeploymentId,
                    // this index also covers that foreign key.
                    b.HasIndex("DeploymentId", "DataExporterName")
                        .IsUnique();

                    b.ToTable("DataExporters");
                });

            // Name/argument rows for one DataExporter, following the same per-owner unique-name
            // pattern as ConnectionParameter.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporterParameter", b =>
                {
                    b.Property<int>("DataExporterParameterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DataExporterParameterId"));

                    b.Property<string>("Argument")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("DataExporterId")
                        .HasColumnType("int");

                    b.Property<string>("ParameterName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("DataExporterParameterId");

                    b.HasIndex("DataExporterId", "ParameterName")
                        .IsUnique();

                    b.ToTable("DataExporterParameter");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DeploymentId"));

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    // Sized to 450 because it carries a unique index.
                    b.Property<string>("ExternalId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("HealthCheck")
                        .HasColumnType("int");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("OrganizationId")
                        .HasColumnType("int");

                    b.Property<string>("AldatorConnectionString")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("DeploymentId");

                    // Deployments with no ExternalId are unlimited. Any set ExternalId maps to
                    // exactly one deployment across all organizations.
                    b.HasIndex("ExternalId")
                        .IsUnique()
                        .HasFilter("[ExternalId] IS NOT NULL");

                    // Deployment names are unique inside one organization, and the same name may
                    // repeat in another. The index also covers the OrganizationId foreign key.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("Deployments");
                });

            // Binary or text resources attached to a deployment. Name is nvarchar(max) and
            // unindexed, so names may repeat within a deployment.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource", b =>
                {
                    b.Property<int>("DeploymentResourceId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DeploymentResourceId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<byte[]>("FileContent")
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("Metadata")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Type")
                        .HasColumnType("int");

                    b.HasKey("DeploymentResourceId");

                    // Always unique, because DeploymentResourceId alone is the primary key.
                    // Leading with DeploymentId, the index serves the foreign key and lists a
                    // deployment's resources in id order.
                    b.HasIndex("DeploymentId", "DeploymentResourceId")
                        .IsUnique();

                    b.ToTable("DeploymentResources");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", b =>
                {
                    b.Property<int>("DigitalTwinMetadataId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DigitalTwinMetadataId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("DigitalTwinName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("DigitalTwinMetadataId");

                    // A separate index is needed because the unique index below leads with
                    // DigitalTwinName and cannot seek on DeploymentId alone.
                    b.HasIndex("DeploymentId");

                    // A twin name may appear once per deployment; the same name in two deployments
                    // is allowed.
                    b.HasIndex("DigitalTwinName", "DeploymentId")
                        .IsUnique();

                    b.ToTable("DigitalTwinMetadata");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.MessageRecording", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Nullable foreign key, so a recording row can exist with no deployment.
                    b.Property<int?>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<int>("Duration")
                        .HasColumnType("int");

                    b.Property<DateTimeOffset?>("ExportTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<int>("MaxRecordingSize")
                        .HasColumnType("int");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PersistenceProviderData")
                        .HasColumnType("nvarchar(max)");

                    // Required but nvarchar(max) and unindexed, so the database neither indexes
                    // nor deduplicates RecordingId.
                    b.Property<string>("RecordingId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // StartTime is always set. StopTime and ExportTime are nullable, so a row can
                    // record a start without a stop or an export.
                    b.Property<DateTimeOffset>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<DateTimeOffset?>("StopTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<int>("TimeUnit")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentId");

                    b.ToTable("MessageRecording");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.Property<int>("ModuleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ModuleId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    // Both links are optional: a module need not belong to a twin or to a package.
                    b.Property<int?>("DigitalTwinMetadataId")
                        .HasColumnType("int");

                    // Required, but stored as plain nvarchar(max), so the database does not check
                    // that the text is valid JSON.
                    b.Property<string>("ModuleConfigurationAsJson")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("ModulePackageId")
                        .HasColumnType("int");

                    b.Property<int>("ModuleType")
                        .HasColumnType("int");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("ModuleId");

                    b.HasIndex("DigitalTwinMetadataId");

                    b.HasIndex("ModulePackageId");

                    // Module names are unique per deployment. The index also covers the
                    // DeploymentId foreign key, while the two optional foreign keys above have
                    // their own indexes.
                    b.HasIndex("DeploymentId", "Name")
                        .IsUnique();

                    b.ToTable("Module");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
                    b.Property<int>("ModulePackageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ModulePackageId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    // Package names are nvarchar(max) with no index, so two packages in one
                    // deployment may share a name.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<int>("TargetRuntime")
                        .HasColumnType("int");

                    b.HasKey("ModulePackageId");

                    // Index for the DeploymentId foreign key, since nothing else on this table
                    // leads with it.
                    b.HasIndex("DeploymentId");

                    b.ToTable("ModulePackage");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Organization", b =>
                {
                    b.Property<int>("OrganizationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("OrganizationId"));

                    b.Property<int>("ActivationStatus")
                        .HasColumnType("int");

                    b.Property<string>("EsriKey")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ExternalId")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("OpenAIKey")
                        .HasColumnType("nvarchar(max)");

                    // Required and, through the index below, unique across all organizations,
                    // unlike deployment names, which are unique only per organization.
                    b.Property<string>("OrgName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("OrgType")
                        .HasColumnType("int");

                    b.Property<int>("ResourceTier")
                        .HasColumnType("int");

                    b.HasKey("OrganizationId");

                    // Same filtered pattern as Deployment.ExternalId: any number of nulls, each
                    // set value used once.
                    b.HasIndex("ExternalId")
                        .IsUnique()
                        .HasFilter("[ExternalId] IS NOT NULL");

                    b.HasIndex("OrgName")
                        .IsUnique();

                    b.ToTable("Organizations");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Query", b =>
                {
                    b.Property<int>("QueryId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("QueryId"));

                    b.Property<bool>("AIGenerated")
                        .HasColumnType("bit");

                    b.Property<bool>("AnomalyDetectionEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("AnomalyPrompt")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("AnomalyPropertyNames")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("Continuous")
                        .HasColumnType("bit");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<string>("IconColor")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("IconName")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("IconShape")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("IconUrl")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsRunning")
                        .HasColumnType("bit");

                    // Non-nullable bigint, so every query row holds a number here even before any
                    // anomaly has been captured.
                    b.Property<long>("LastAnomalyCaptureTime")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxAnomalyDataPoints")
                        .HasColumnType("int");

                    b.Property<string>("ModelName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Required text with no declared structure; the database stores it as given.
                    b.Property<string>("PropertyNamesCollection")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("QueryName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("RelatesToDigitalTwin")
                        .HasColumnType("bit");

                    b.Property<string>("ResultsType")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("RowLimit")
                        .HasColumnType("int");

                    b.Property<int>("SaveAnomalyDataIntervalSec")
                        .HasColumnType("int");

                    b.Property<string>("WhereClause")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("QueryId");

                    // Query names are unique within a deployment, and the index also serves the
                    // DeploymentId foreign key.
                    b.HasIndex("DeploymentId", "QueryName")
                        .IsUnique();

                    b.ToTable("Query");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ResourceFile", b =>
                {
                    b.Property<int>("ResourceFileId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ResourceFileId"));

                    b.Property<byte[]>("FileContents")
                        .IsRequired()
                        .HasColumnType("varbinary(max)");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    // Both owner keys are nullable, so the schema allows a file to belong to a
                    // module, a package, both or neither.
                    b.Property<int?>("ModuleId")
                        .HasColumnType("int");

                    b.Property<int?>("ModulePackageId")
                        .HasColumnType("int");

                    b.Property<string>("Parameters")
                        .HasMaxLength(4000)
                        .HasColumnType("nvarchar(4000)");

                    b.Property<int>("ResourceFileType")
                        .HasColumnType("int");

                    b.HasKey("ResourceFileId");

                    // The filtered unique index on ModulePackageId alone makes the link to
                    // ModulePackage one-to-one. A package has at most one file, while files with
                    // no package are unlimited.
                    b.HasIndex("ModulePackageId")
                        .IsUnique()
                        .HasFilter("[ModulePackageId] IS NOT NULL");

                    // At most one file of each ResourceFileType per module. Module 7 may hold one
                    // file of type 1 and one of type 2, but a second type-1 file for module 7
                    // fails. Files with no module are left out by the filter.
                    b.HasIndex("ModuleId", "ResourceFileType")
                        .IsUnique()
                        .HasFilter("[ModuleId] IS NOT NULL");

                    // Applies the same per-type rule within a package. The ModulePackageId index
                    // above already limits a package to a single file of any type.
                    b.HasIndex("ModulePackageId", "ResourceFileType")
                        .IsUnique()
                        .HasFilter("[ModulePackageId] IS NOT NULL");

                    b.ToTable("ResourceFile");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Simulation", b =>
                {
                    b.Property<int>("SimulationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("SimulationId"));

                    b.Property<int>("CheckpointInterval")
                        .HasColumnType("int");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    // StartTime, EndTime and StopTime are all non-nullable datetimeoffset, so
                    // every simulation row must carry all three values.
                    b.Property<DateTimeOffset>("EndTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<string>("RecordingId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("SimulationType")
                        .HasColumnType("int");

                    b.Property<DateTimeOffset>("StartTime")
                        .HasColumnType("datetimeoffset");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<int>("StopReason")
                        .HasColumnType("int");

                    b.Property<DateTimeOffset>("StopTime")
                        .HasColumnType("datetimeoffset");

                    // C# double maps to SQL Server float, which is 8-byte double precision.
                    b.Property<double>("TargetSpeedup")
                        .HasColumnType("float");

                    b.Property<int>("TimeInterval")
                        .HasColumnType("int");

                    b.Property<int>("TimeUnit")
                        .HasColumnType("int");

                    b.HasKey("SimulationId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("Simulation");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", b =>
                {
                    b.Property<int>("UiSettingsId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("UiSettingsId"));

                    // The intervals are int milliseconds, so the largest storable value is
                    // 2,147,483,647 ms, about 24.8 days.
                    b.Property<int>("DashboardRefreshIntervalInMilliseconds")
                        .HasColumnType("int");

                    b.Property<int>("DefaultRefreshIntervalInMilliseconds")
                        .HasColumnType("int");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<int>("QueryResultsMapRefreshIntervalInMilliseconds")
                        .HasColumnType("int");

                    b.Property<int>("QueryResultsTableRefreshIntervalInMilliseconds")
                        .HasColumnType("int");

                    b.Property<int>("SimulationRefreshIntervalInMilliseconds")
                        .HasColumnType("int");

                    b.HasKey("UiSettingsId");

                    // Unique on DeploymentId, giving each deployment at most one UiSettings row
                    // and making the link to Deployment one-to-one.
                    b.HasIndex("DeploymentId")
                        .IsUnique();

                    b.HasIndex("DeploymentId", "UiSettingsId")
                        .IsUnique();

                    b.ToTable("UiSettings");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Widget", b =>
                {
                    b.Property<int>("WidgetId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("WidgetId"));

                    b.Property<bool>("AIGenerated")
                        .HasColumnType("bit");

                    b.Property<int>("AggregateFunctionType")
                        .HasColumnType("int");

                    b.Property<bool>("AnomalyDetectionEnabled")
                        .HasColumnType("bit");

                    b.Property<string>("AnomalyPrompt")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ChartType")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    // Layout columns are nullable, so a widget can be stored with no position or
                    // size set.
                    b.Property<int?>("DisplayIndex")
                        .HasColumnType("int");

                    b.Property<int?>("DisplayRow")
                        .HasColumnType("int");

                    b.Property<int?>("DisplayWidth")
                        .HasColumnType("int");

                    b.Property<string>("GroupByField")
                        .HasColumnType("nvarchar(max)");

                    b.Property<long>("LastAnomalyCaptureTime")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxAnomalyDataPoints")
                        .HasColumnType("int");

                    b.Property<string>("ModelName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("RelatesToDigitalTwin")
                        .HasColumnType("bit");

                    b.Property<int?>("RowSize")
                        .HasColumnType("int");

                    b.Property<int>("SaveAnomalyDataIntervalSec")
                        .HasColumnType("int");

                    b.Property<string>("StateField")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WhereClause")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("WidgetName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("WidgetId");

                    // Widget names are unique per deployment, and the index also serves the
                    // DeploymentId foreign key.
                    b.HasIndex("DeploymentId", "WidgetName")
                        .IsUnique();

                    b.ToTable("Widget");
                });

            // From here each block reopens an entity already declared above and adds its
            // relationships. Both links of a membership cascade, so deleting an account or an
            // organization removes its AccountOrganization rows.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AccountOrganization", b =>
                {
                    // "Account" and "Organization" are navigation properties on the join entity.
                    // The WithMany names are the collections on the principals, registered in the
                    // last pass.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Account", "Account")
                        .WithMany("AccountOrganizations")
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Organization", "Organization")
                        .WithMany("OrganizationAccounts")
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");

                    b.Navigation("Organization");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", b =>
                {
                    // A null navigation name means AiAssistant has no property pointing back to
                    // its Deployment; only Deployment.AiAssistant exists. For one-to-one, the
                    // dependent type is passed to HasForeignKey so EF knows which side holds the
                    // key.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithOne("AiAssistant")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiNotification", b =>
                {
                    // Deleting a deployment cascades to its assistant and from there to the
                    // assistant's notifications, so the whole chain goes in one delete.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", null)
                        .WithMany("AiNotifications")
                        .HasForeignKey("AiAssistantId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ApiKey", b =>
                {
                    // Unlike most dependents here, ApiKey keeps a Deployment navigation,
                    // registered just below.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", "Deployment")
                        .WithMany("ApiKeys")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Deployment");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Connection", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("Connections")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ConnectionParameter", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Connection", null)
                        .WithMany("ConnectionParameters")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("DataExporters")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional link with no OnDelete, so EF's default ClientSetNull applies. The
                    // database key takes no action, and EF nulls WidgetId only on exporters it has
                    // loaded; with exporters unloaded, SQL Server refuses to delete the widget. A
                    // cascade here would give SQL Server two cascade paths from Deployment to
                    // DataExporters, one direct and one through Widget, which it does not allow.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Widget", null)
                        .WithMany("DataExporters")
                        .HasForeignKey("WidgetId");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporterParameter", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter", null)
                        .WithMany("DataExporterParameters")
                        .HasForeignKey("DataExporterId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", b =>
                {
                    // Deleting an organization cascades to its deployments and from each one to
                    // every cascading dependent, so a single delete can remove a large tree of
                    // rows.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Organization", null)
                        .WithMany("Deployments")
                        .HasForeignKey("OrganizationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("DeploymentResources")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("DigitalTwins")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.MessageRecording", b =>
                {
                    // Optional and without a cascade. Deleting a deployment sets DeploymentId to
                    // null on recordings EF has loaded; while unloaded recordings still point at
                    // it, the database refuses the delete.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("MessageRecordings")
                        .HasForeignKey("DeploymentId");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("Modules")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional link without a cascade. Module and DigitalTwinMetadata both cascade
                    // from Deployment, so a cascade here would add a second delete path to Module.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", "DigitalTwinMetadata")
                        .WithMany("ObjectModels")
                        .HasForeignKey("DigitalTwinMetadataId");

                    // Optional link without a cascade. ModulePackage and Module both cascade from
                    // Deployment, so deleting a package leaves its modules to be detached by EF or
                    // blocked by the database.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", null)
                        .WithMany("Modules")
                        .HasForeignKey("ModulePackageId");

                    b.Navigation("DigitalTwinMetadata");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("ModulePackages")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Query", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("Queries")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ResourceFile", b =>
                {
                    // Neither owner link cascades, so the database never removes a file when its
                    // module or package is deleted. EF nulls the key on loaded files, and
                    // otherwise the delete is refused.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Module", null)
                        .WithMany("ResourceFiles")
                        .HasForeignKey("ModuleId");

                    // One-to-one with ResourceFile as the dependent, matching the unique filtered
                    // index on ModulePackageId declared earlier.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", null)
                        .WithOne("ModulePackageFile")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.ResourceFile", "ModulePackageId");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Simulation", b =>
                {
                    // Simulation keeps a Deployment navigation, like ApiKey, and is deleted with
                    // its deployment.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", "Deployment")
                        .WithMany("Simulations")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Deployment");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", b =>
                {
                    // One-to-one like AiAssistant: the dependent type is passed to HasForeignKey,
                    // and the unique DeploymentId index enforces it.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithOne("UiSettings")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Widget", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("Widgets")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Third pass: registers the principal-side navigations named in the WithMany and
            // WithOne calls above. Each name must match a property on the entity class.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Account", b =>
                {
                    b.Navigation("AccountOrganizations");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", b =>
                {
                    b.Navigation("AiNotifications");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Connection", b =>
                {
                    b.Navigation("ConnectionParameters");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter", b =>
                {
                    b.Navigation("DataExporterParameters");
                });

            // Deployment carries thirteen navigations. AiAssistant and UiSettings are single
            // references from the one-to-one links; the rest are collections.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", b =>
                {
                    b.Navigation("AiAssistant");

                    b.Navigation("ApiKeys");

                    b.Navigation("Connections");

                    b.Navigation("DataExporters");

                    b.Navigation("DeploymentResources");

                    b.Navigation("DigitalTwins");

                    b.Navigation("MessageRecordings");

                    b.Navigation("ModulePackages");

                    b.Navigation("Modules");

                    b.Navigation("Queries");

                    b.Navigation("Simulations");

                    b.Navigation("UiSettings");

                    b.Navigation("Widgets");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", b =>
                {
                    // ObjectModels is the collection of Module rows whose DigitalTwinMetadataId
                    // points at this twin.
                    b.Navigation("ObjectModels");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.Navigation("ResourceFiles");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
                    // ModulePackageFile is a single reference through the one-to-one with
                    // ResourceFile, and Modules is the collection of modules linked to the
                    // package.
                    b.Navigation("ModulePackageFile");

                    b.Navigation("Modules");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Organization", b =>
                {
                    // OrganizationAccounts is the collection of join rows, reached through
                    // AccountOrganization.Organization.
                    b.Navigation("Deployments");

                    b.Navigation("OrganizationAccounts");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Widget", b =>
                {
                    // Collection of exporters whose optional WidgetId points at this widget.
                    b.Navigation("DataExporters");
                });
#pragma warning restore 612, 618
        }
    }
}
