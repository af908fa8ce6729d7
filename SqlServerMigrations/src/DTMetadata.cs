/*
 * Adds an optional link from each module to per-deployment digital twin metadata in a SQL Server
 * schema, and can reverse that change. Up first adds the nullable DigitalTwinMetadataId column to
 * Module. It then creates the DigitalTwinMetadata table with its cascading key to Deployments and
 * builds the indexes. Only at the end does it add the foreign key from Module, because that
 * constraint needs the new table and its primary key to exist already. Down undoes the steps in an
 * order that lets each drop succeed. BuildTargetModel describes every entity, key, index and
 * relationship as the schema stands once Up has run, and EF Core reads it as this migration's
 * target model.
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
    /// <inheritdoc />
    [DbContext(typeof(DataContext))]
    [Migration("20261001185917_DTMetadata")]
    public class DTMetadata : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Module rows need no value: each gets NULL,
            // meaning no twin is linked. A non-nullable int added to a table that already holds
            // rows would need a default value, or SQL Server rejects it. Adding the column before
            // its target table exists is allowed here because the foreign key constraint is
            // attached only at the end of Up.
            migrationBuilder.AddColumn<int>(
                name: "DigitalTwinMetadataId",
                table: "Module",
                type: "int",
                nullable: true);

            // Each row belongs to exactly one deployment, because DeploymentId is non-nullable.
            // Each row carries a required name and an optional free-text description. The table's
            // own key comes from an identity column.
            migrationBuilder.CreateTable(
                name: "DigitalTwinMetadata",
                columns: table => new
                {
                    DigitalTwinMetadataId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DeploymentId = table.Column<int>(type: "int", nullable: false),
                    DigitalTwinName = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The identity annotation above makes SQL Server assign this key with seed 1
                    // and step 1, so the first inserted row gets 1 and the next gets 2. Values
                    // used by rolled-back inserts are not handed out again, so gaps can appear in
                    // the sequence.
                    table.PrimaryKey("PK_DigitalTwinMetadata", x => x.DigitalTwinMetadataId);
                    // Cascade means that deleting a Deployments row deletes all of its twin
                    // metadata rows in the database itself, whether or not EF Core has loaded
                    // them. An insert or update whose DeploymentId names no existing deployment is
                    // rejected by the constraint.
                    table.ForeignKey(
                        name: "FK_DigitalTwinMetadata_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Not unique: many modules may point to the same twin, and any number may hold NULL.
            // The index keeps lookups of modules by twin from scanning the whole Module table. It
            // also speeds the check SQL Server makes when a twin row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Module_DigitalTwinMetadataId",
                table: "Module",
                column: "DigitalTwinMetadataId");

            // This index serves lookups and cascade deletes by deployment. The unique index below
            // can't do this job, because its leading column is DigitalTwinName and a composite
            // index is searched by its leading column first.
            migrationBuilder.CreateIndex(
                name: "IX_DigitalTwinMetadata_DeploymentId",
                table: "DigitalTwinMetadata",
                column: "DeploymentId");

            // Twin names are unique within a deployment, not globally. Deployment 7 and deployment
            // 8 may each have a twin named Pump, but a second Pump in deployment 7 fails with a
            // duplicate key error. DigitalTwinName is nvarchar(450), at most 900 bytes, so it can
            // serve as an index key; nvarchar(max) columns such as Description cannot. Comparison
            // follows the column's collation, so under a case-insensitive collation pump and Pump
            // count as the same name.
            migrationBuilder.CreateIndex(
                name: "IX_DigitalTwinMetadata_DigitalTwinName_DeploymentId",
                table: "DigitalTwinMetadata",
                columns: new[] { "DigitalTwinName", "DeploymentId" },
                unique: true);

            // This key is added last because it needs both the Module column and the
            // DigitalTwinMetadata primary key. No onDelete is given, so the database takes no
            // referential action. Deleting a twin that modules still reference fails unless those
            // modules were first set to NULL or moved to another twin.
            migrationBuilder.AddForeignKey(
                name: "FK_Module_DigitalTwinMetadata_DigitalTwinMetadataId",
                table: "Module",
                column: "DigitalTwinMetadataId",
                principalTable: "DigitalTwinMetadata",
                principalColumn: "DigitalTwinMetadataId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first: while Module still holds a foreign key into DigitalTwinMetadata, SQL
            // Server refuses to drop that table.
            migrationBuilder.DropForeignKey(
                name: "FK_Module_DigitalTwinMetadata_DigitalTwinMetadataId",
                table: "Module");

            // Dropping the table also removes its primary key, its foreign key to Deployments and
            // both of its indexes, so those need no separate steps. Every twin metadata row is
            // lost, and running Up again recreates the table empty.
            migrationBuilder.DropTable(
                name: "DigitalTwinMetadata");

            // The index must go before the column, because SQL Server won't drop a column that an
            // index still uses.
            migrationBuilder.DropIndex(
                name: "IX_Module_DigitalTwinMetadataId",
                table: "Module");

            // This removes every module's twin link. If Up runs again afterwards, the column comes
            // back with NULL in every row.
            migrationBuilder.DropColumn(
                name: "DigitalTwinMetadataId",
                table: "Module");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Describes the whole data model after Up, not only the parts this migration touches.
            // It runs in three passes: first each entity's columns, keys and indexes, then the
            // relationships once every entity exists, then the principal-side navigations.
            // Changing this method alters nothing in the database, which changes only through Up
            // and Down. MaxIdentifierLength 128 matches SQL Server's limit on names of tables,
            // columns, keys and indexes, and EF Core shortens longer names it builds itself.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the default way SQL Server produces values for integer keys marked
            // ValueGeneratedOnAdd; each entity below also states this for its own key.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Entities and properties are named by strings, so this model is built without reading
            // the entity classes. Every entity after this one follows the same shape: properties
            // with their SQL types, then the key, the indexes and the table name.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Account", b =>
                {
                    // ValueGeneratedOnAdd tells EF Core that the database supplies the key on
                    // insert. New entities are therefore inserted without a key value, and the
                    // assigned value is read back afterwards.
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("AccountId"));

                    b.Property<string>("AccountName")
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("DisplayName")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("AccountId");

                    // AccountName is nullable, and a SQL Server unique index counts NULL as a
                    // value. The filter leaves NULL rows out of the index, so any number of
                    // accounts may have no name, while two accounts both named ops collide.
                    b.HasIndex("AccountName")
                        .IsUnique()
                        .HasFilter("[AccountName] IS NOT NULL");

                    // The null second argument sets no schema, so the table lives in the
                    // database's default schema.
                    b.ToTable("Accounts", (string)null);
                });

            // A membership row between an account and an organization, carrying its own invitation
            // and role data. It has no identity column, because its key is the pair of foreign
            // keys.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AccountOrganization", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("int");

                    b.Property<int>("OrganizationId")
                        .HasColumnType("int");

                    // HasMaxLength and the nvarchar(100) type together cap invitation codes at 100
                    // characters, and SQL Server rejects a longer value with a truncation error.
                    b.Property<string>("InvitationCode")
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.Property<int>("InvitationStatus")
                        .HasColumnType("int");

                    b.Property<DateTime?>("InviteSent")
                        .HasColumnType("datetime2");

                    b.Property<int>("MembershipRole")
                        .HasColumnType("int");

                    // Composite key: an account can belong to a given organization at most once.
                    // Its leading column is AccountId, so the key serves lookups by account but
                    // not by organization.
                    b.HasKey("AccountId", "OrganizationId");

                    // Each non-null invitation code is unique across all memberships. Rows without
                    // a code are left out of the index by the filter, so they never collide.
                    b.HasIndex("InvitationCode")
                        .IsUnique()
                        .HasFilter("[InvitationCode] IS NOT NULL");

                    // Covers lookups by organization, which the composite key can't serve because
                    // OrganizationId is its second column.
                    b.HasIndex("OrganizationId");

                    b.ToTable("AccountOrganizations", (string)null);
                });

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

                    // Unique on DeploymentId, so a deployment has at most one assistant. This
                    // enforces the one-to-one relationship set up in the second pass in the
                    // database.
                    b.HasIndex("DeploymentId")
                        .IsUnique();

                    b.HasIndex("DeploymentId", "AiAssistantId")
                        .IsUnique();

                    b.ToTable("AiAssistants", (string)null);
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiNotification", b =>
                {
                    b.Property<int>("AiNotificationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("AiNotificationId"));

                    b.Property<int>("AiAssistantId")
                        .HasColumnType("int");

                    // Times here are nullable 64-bit integers rather than SQL date types, so a row
                    // may carry no time at all.
                    b.Property<long?>("AnomalyStartTime")
                        .HasColumnType("bigint");

                    // nvarchar(4000) is the largest bounded nvarchar size in SQL Server; a longer
                    // text would need nvarchar(max). A value over 4000 characters is rejected by
                    // the database.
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

                    // Serves loading an assistant's notifications, and the cascade delete from
                    // AiAssistants.
                    b.HasIndex("AiAssistantId");

                    b.HasIndex("AiNotificationId", "ModuleName", "Timestamp");

                    b.ToTable("AiNotifications", (string)null);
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

                    b.Property<string>("KeyValue")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("nvarchar(100)");

                    b.HasKey("ApiKeyId");

                    b.HasIndex("DeploymentId");

                    // KeyValue is required, and this index makes it unique across all deployments,
                    // not just within one. Creating a key whose value already exists anywhere
                    // fails with a duplicate key error.
                    b.HasIndex("KeyValue")
                        .IsUnique();

                    b.ToTable("ApiKeys", (string)null);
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

                    // Connection names are unique within a deployment, while the same name may
                    // appear in other deployments. Because DeploymentId is the leading column,
                    // this index also serves lookups by deployment, so no separate DeploymentId
                    // index is needed here.
                    b.HasIndex("DeploymentId", "ConnectionName")
                        .IsUnique();

                    b.ToTable("Connection", (string)null);
                });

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

                    // A connection holds at most one row per parameter name. The leading
                    // ConnectionId column also serves loading all parameters of one connection.
                    b.HasIndex("ConnectionId", "ParameterName")
                        .IsUnique();

                    b.ToTable("ConnectionParameter", (string)null);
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

                    // WidgetId is nullable, so an exporter may stand alone or belong to a single
                    // widget. The index on it serves lookups of exporters by widget.
                    b.Property<int?>("WidgetId")
                        .HasColumnType("int");

                    b.HasKey("DataExporterId");

                    b.HasIndex("WidgetId");

                    // Exporter names are unique per deployment, and the index also covers lookups
                    // by deployment.
                    b.HasIndex("DeploymentId", "DataExporterName")
                        .IsUnique();

                    b.ToTable("DataExporters", (string)null);
                });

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

                    b.ToTable("DataExporterParameter", (string)null);
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("DeploymentId"));

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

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

                    // ExternalId is optional but unique whenever set. The filter lets many
                    // deployments have no external id.
                    b.HasIndex("ExternalId")
                        .IsUnique()
                        .HasFilter("[ExternalId] IS NOT NULL");

                    // Deployment names are unique within an organization. The index's leading
                    // OrganizationId also serves listing an organization's deployments.
                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("Deployments", (string)null);
                });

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

                    // The unique pair has DeploymentId as its leading column, so it also covers
                    // loading all resources of a deployment.
                    b.HasIndex("DeploymentId", "DeploymentResourceId")
                        .IsUnique();

                    b.ToTable("DeploymentResources", (string)null);
                });

            // Describes the same table that Up creates. Every column, key and index here has to
            // match what Up builds, or the recorded model and the real schema will differ.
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

                    // IsRequired maps to NOT NULL, so the database rejects NULL names. An empty
                    // string still passes, because only NULL is refused.
                    b.Property<string>("DigitalTwinName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.HasKey("DigitalTwinMetadataId");

                    b.HasIndex("DeploymentId");

                    // Mirrors the unique index built in Up, with the same column order: name
                    // first, then deployment.
                    b.HasIndex("DigitalTwinName", "DeploymentId")
                        .IsUnique();

                    b.ToTable("DigitalTwinMetadata", (string)null);
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.MessageRecording", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // DeploymentId is nullable, so a recording may belong to no deployment. Its
                    // relationship in the second pass has no cascade, unlike most deployment
                    // children here.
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

                    // RecordingId is required but stored as nvarchar(max), so the database cannot
                    // index it or make it unique.
                    b.Property<string>("RecordingId")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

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

                    b.ToTable("MessageRecording", (string)null);
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.Property<int>("ModuleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ModuleId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    // The column added by Up. Because it is nullable, a module links to at most
                    // one twin, or to none.
                    b.Property<int?>("DigitalTwinMetadataId")
                        .HasColumnType("int");

                    b.Property<string>("ModuleConfigurationAsJson")
                        .HasColumnType("nvarchar(max)");

                    // ModulePackageId is nullable, so a module may exist without a package.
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

                    // Module names are unique within a deployment. The leading DeploymentId also
                    // serves listing a deployment's modules.
                    b.HasIndex("DeploymentId", "Name")
                        .IsUnique();

                    b.ToTable("Module", (string)null);
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
                    b.Property<int>("ModulePackageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ModulePackageId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("int");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<int>("TargetRuntime")
                        .HasColumnType("int");

                    b.HasKey("ModulePackageId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("ModulePackage", (string)null);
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

                    b.Property<string>("OrgName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("OrgType")
                        .HasColumnType("int");

                    b.Property<int>("ResourceTier")
                        .HasColumnType("int");

                    b.HasKey("OrganizationId");

                    b.HasIndex("ExternalId")
                        .IsUnique()
                        .HasFilter("[ExternalId] IS NOT NULL");

                    // OrgName is unique across all organizations. It needs no filter, because the
                    // column is required and never NULL.
                    b.HasIndex("OrgName")
                        .IsUnique();

                    b.ToTable("Organizations", (string)null);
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

                    b.Property<long>("LastAnomalyCaptureTime")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxAnomalyDataPoints")
                        .HasColumnType("int");

                    b.Property<string>("ModelName")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("PropertyNamesCollection")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("QueryName")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    // A plain flag, not a foreign key, so nothing in the schema ties a query to a
                    // particular DigitalTwinMetadata row.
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

                    // Query names are unique within a deployment, and the index covers lookups by
                    // deployment.
                    b.HasIndex("DeploymentId", "QueryName")
                        .IsUnique();

                    b.ToTable("Query", (string)null);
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

                    // The filtered unique index on ModulePackageId alone means a package has at
                    // most one resource file. This backs the one-to-one ModulePackageFile
                    // relationship, and rows with no package are left out.
                    b.HasIndex("ModulePackageId")
                        .IsUnique()
                        .HasFilter("[ModulePackageId] IS NOT NULL");

                    // For modules, uniqueness is per file type. Module 5 may hold one file of type
                    // 1 and one of type 2, but not two of type 1. Rows with a NULL ModuleId are
                    // filtered out.
                    b.HasIndex("ModuleId", "ResourceFileType")
                        .IsUnique()
                        .HasFilter("[ModuleId] IS NOT NULL");

                    b.HasIndex("ModulePackageId", "ResourceFileType")
                        .IsUnique()
                        .HasFilter("[ModulePackageId] IS NOT NULL");

                    b.ToTable("ResourceFile", (string)null);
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

                    // A C# double is stored as SQL Server float, an 8-byte floating-point value.
                    b.Property<double>("TargetSpeedup")
                        .HasColumnType("float");

                    b.Property<int>("TimeInterval")
                        .HasColumnType("int");

                    b.Property<int>("TimeUnit")
                        .HasColumnType("int");

                    b.HasKey("SimulationId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("Simulation", (string)null);
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", b =>
                {
                    b.Property<int>("UiSettingsId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("UiSettingsId"));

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

                    // One settings row per deployment, which enforces the one-to-one relationship
                    // with Deployment.
                    b.HasIndex("DeploymentId")
                        .IsUnique();

                    b.HasIndex("DeploymentId", "UiSettingsId")
                        .IsUnique();

                    b.ToTable("UiSettings", (string)null);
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

                    // Like the flag on Query, this is not a foreign key and links a widget to no
                    // twin row.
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

                    // Widget names are unique per deployment, and the index serves lookups by
                    // deployment.
                    b.HasIndex("DeploymentId", "WidgetName")
                        .IsUnique();

                    b.ToTable("Widget", (string)null);
                });

            // Relationships come in this second pass because each one names entities at both ends.
            // Both membership sides cascade, so deleting either an account or an organization
            // removes its membership rows. Both sides also keep reference navigations.
            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AccountOrganization", b =>
                {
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
                    // WithOne, with the foreign key on AiAssistant, makes this a one-to-one link,
                    // and the unique DeploymentId index enforces it in the database. The null
                    // navigation name means an assistant has no reference back to its deployment.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithOne("AiAssistant")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiNotification", b =>
                {
                    // Notifications are removed with their assistant. Since assistants are removed
                    // with their deployment, deleting a deployment removes both in one chain.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", null)
                        .WithMany("AiNotifications")
                        .HasForeignKey("AiAssistantId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ApiKey", b =>
                {
                    // Unlike most deployment children here, ApiKey keeps a Deployment reference
                    // navigation, which is registered by the Navigation call below.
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

                    // The widget link is optional and has no OnDelete, so EF Core's default for
                    // optional links applies. Exporters that EF Core is tracking get WidgetId set
                    // to NULL when their widget is deleted. In the database the key takes no
                    // action, so deleting a widget that untracked exporters still reference fails.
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
                    // Deleting an organization deletes its deployments. Through the cascades on
                    // deployment children, that also removes their modules, queries, widgets, twin
                    // metadata and most other rows in one chain.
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
                    // Matches the foreign key created in Up: required and cascading from
                    // Deployment. On Deployment it is exposed as the DigitalTwins collection.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithMany("DigitalTwins")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.MessageRecording", b =>
                {
                    // Optional and without cascade, so deleting a deployment leaves its recordings
                    // unaffected only if EF Core has nulled their DeploymentId. Otherwise the
                    // database rejects the delete.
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

                    // The optional link added by this migration. With no OnDelete it gets EF
                    // Core's default for optional relationships: tracked modules have
                    // DigitalTwinMetadataId set to NULL when their twin is deleted. In the
                    // database the key takes no action, matching the constraint added in Up. The
                    // twin side names its collection ObjectModels.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", "DigitalTwinMetadata")
                        .WithMany("ObjectModels")
                        .HasForeignKey("DigitalTwinMetadataId");

                    // The package link is optional, so removing a package does not delete its
                    // modules through this relationship.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", null)
                        .WithMany("Modules")
                        .HasForeignKey("ModulePackageId");

                    // Module keeps a reference navigation to its twin, so code can load the twin
                    // straight from a module.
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
                    // Both links are optional. A file may hang off a module, off a package, or, as
                    // far as the schema goes, neither.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Module", null)
                        .WithMany("ResourceFiles")
                        .HasForeignKey("ModuleId");

                    // One-to-one with the key on ResourceFile. The filtered unique index on
                    // ModulePackageId is what keeps a package to a single file.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", null)
                        .WithOne("ModulePackageFile")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.ResourceFile", "ModulePackageId");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Simulation", b =>
                {
                    // Simulations cascade from their deployment and keep a Deployment reference
                    // navigation.
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", "Deployment")
                        .WithMany("Simulations")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Deployment");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", b =>
                {
                    // One-to-one with the key on UiSettings, enforced by the unique DeploymentId
                    // index.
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

            // This last pass registers navigations on the principal side of each relationship.
            // They only shape how EF Core loads and links related objects, and add nothing to the
            // schema.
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

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", b =>
                {
                    // One navigation per dependent relationship declared above. DigitalTwins is
                    // the one this migration adds.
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
                    // ObjectModels is the collection of modules whose DigitalTwinMetadataId points
                    // to this twin, the inverse of Module.DigitalTwinMetadata.
                    b.Navigation("ObjectModels");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.Navigation("ResourceFiles");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
                    // A reference navigation for the single package file, next to the collection
                    // of modules in the package.
                    b.Navigation("ModulePackageFile");

                    b.Navigation("Modules");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Organization", b =>
                {
                    b.Navigation("Deployments");

                    b.Navigation("OrganizationAccounts");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Widget", b =>
                {
                    // Holds only exporters whose WidgetId matches this widget, not every exporter
                    // in the widget's deployment.
                    b.Navigation("DataExporters");
                });
#pragma warning restore 612, 618
        }
    }
}
