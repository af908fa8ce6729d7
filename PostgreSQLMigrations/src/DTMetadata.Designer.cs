using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Aldator.Modules.WebService.DataLayer.EfCode;

#nullable disable

namespace PostgreSQLMigrations.Migrations
{
    [DbContext(typeof(DataContext))]
    [Migration("20261002174525_DTMetadata")]
    partial class DTMetadata
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Account", b =>
                {
                    b.Property<int>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("AccountId"));

                    b.Property<string>("AccountName")
                        .HasColumnType("text");

                    b.Property<string>("DisplayName")
                        .HasColumnType("text");

                    b.HasKey("AccountId");

                    b.HasIndex("AccountName")
                        .IsUnique();

                    b.ToTable("Accounts");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AccountOrganization", b =>
                {
                    b.Property<int>("AccountId")
                        .HasColumnType("integer");

                    b.Property<int>("OrganizationId")
                        .HasColumnType("integer");

                    b.Property<string>("InvitationCode")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<int>("InvitationStatus")
                        .HasColumnType("integer");

                    b.Property<DateTime?>("InviteSent")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("MembershipRole")
                        .HasColumnType("integer");

                    b.HasKey("AccountId", "OrganizationId");

                    b.HasIndex("InvitationCode")
                        .IsUnique();

                    b.HasIndex("OrganizationId");

                    b.ToTable("AccountOrganizations");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", b =>
                {
                    b.Property<int>("AiAssistantId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("AiAssistantId"));

                    b.Property<bool>("AiEnabled")
                        .HasColumnType("boolean");

                    b.Property<bool>("ConsentGiven")
                        .HasColumnType("boolean");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int>("DetectionRefreshInterval")
                        .HasColumnType("integer");

                    b.Property<int>("SaveAnomalyDataIntervalSec")
                        .HasColumnType("integer");

                    b.HasKey("AiAssistantId");

                    b.HasIndex("DeploymentId")
                        .IsUnique();

                    b.HasIndex("DeploymentId", "AiAssistantId")
                        .IsUnique();

                    b.ToTable("AiAssistants");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiNotification", b =>
                {
                    b.Property<int>("AiNotificationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("AiNotificationId"));

                    b.Property<int>("AiAssistantId")
                        .HasColumnType("integer");

                    b.Property<long?>("AnomalyStartTime")
                        .HasColumnType("bigint");

                    b.Property<string>("GroupName")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<string>("InstanceId")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<string>("Message")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<string>("ModuleName")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<string>("Property")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<string>("QueryName")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<long?>("Timestamp")
                        .HasColumnType("bigint");

                    b.Property<int>("Type")
                        .HasColumnType("integer");

                    b.Property<string>("WidgetName")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.HasKey("AiNotificationId");

                    b.HasIndex("AiAssistantId");

                    b.HasIndex("AiNotificationId", "ModuleName", "Timestamp");

                    b.ToTable("AiNotifications");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ApiKey", b =>
                {
                    b.Property<int>("ApiKeyId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("ApiKeyId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<string>("KeyValue")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.HasKey("ApiKeyId");

                    b.HasIndex("DeploymentId");

                    b.HasIndex("KeyValue")
                        .IsUnique();

                    b.ToTable("ApiKeys");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Connection", b =>
                {
                    b.Property<int>("ConnectionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("ConnectionId"));

                    b.Property<string>("ConnectionName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<string>("Type")
                        .HasColumnType("text");

                    b.HasKey("ConnectionId");

                    b.HasIndex("DeploymentId", "ConnectionName")
                        .IsUnique();

                    b.ToTable("Connection");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ConnectionParameter", b =>
                {
                    b.Property<int>("ConnectionParameterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("ConnectionParameterId"));

                    b.Property<string>("Argument")
                        .HasColumnType("text");

                    b.Property<int>("ConnectionId")
                        .HasColumnType("integer");

                    b.Property<string>("ParameterName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("ConnectionParameterId");

                    b.HasIndex("ConnectionId", "ParameterName")
                        .IsUnique();

                    b.ToTable("ConnectionParameter");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter", b =>
                {
                    b.Property<int>("DataExporterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("DataExporterId"));

                    b.Property<string>("DataExporterName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<string>("Type")
                        .HasColumnType("text");

                    b.Property<int?>("WidgetId")
                        .HasColumnType("integer");

                    b.HasKey("DataExporterId");

                    b.HasIndex("WidgetId");

                    b.HasIndex("DeploymentId", "DataExporterName")
                        .IsUnique();

                    b.ToTable("DataExporters");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DataExporterParameter", b =>
                {
                    b.Property<int>("DataExporterParameterId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("DataExporterParameterId"));

                    b.Property<string>("Argument")
                        .HasColumnType("text");

                    b.Property<int>("DataExporterId")
                        .HasColumnType("integer");

                    b.Property<string>("ParameterName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("DataExporterParameterId");

                    b.HasIndex("DataExporterId", "ParameterName")
                        .IsUnique();

                    b.ToTable("DataExporterParameter");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", b =>
                {
                    b.Property<int>("DeploymentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("DeploymentId"));

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<string>("ExternalId")
                        .HasColumnType("text");

                    b.Property<int>("HealthCheck")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int>("OrganizationId")
                        .HasColumnType("integer");

                    b.Property<string>("AldatorConnectionString")
                        .HasColumnType("text");

                    b.HasKey("DeploymentId");

                    b.HasIndex("ExternalId")
                        .IsUnique();

                    b.HasIndex("OrganizationId", "Name")
                        .IsUnique();

                    b.ToTable("Deployments");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DeploymentResource", b =>
                {
                    b.Property<int>("DeploymentResourceId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("DeploymentResourceId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<byte[]>("FileContent")
                        .HasColumnType("bytea");

                    b.Property<string>("Metadata")
                        .HasColumnType("text");

                    b.Property<string>("Name")
                        .HasColumnType("text");

                    b.Property<int>("Type")
                        .HasColumnType("integer");

                    b.HasKey("DeploymentResourceId");

                    b.HasIndex("DeploymentId", "DeploymentResourceId")
                        .IsUnique();

                    b.ToTable("DeploymentResources");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", b =>
                {
                    b.Property<int>("DigitalTwinMetadataId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("DigitalTwinMetadataId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<string>("DigitalTwinName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("DigitalTwinMetadataId");

                    b.HasIndex("DeploymentId");

                    b.HasIndex("DigitalTwinName", "DeploymentId")
                        .IsUnique();

                    b.ToTable("DigitalTwinMetadata");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.MessageRecording", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int?>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int>("Duration")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset?>("ExportTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("MaxRecordingSize")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .HasColumnType("text");

                    b.Property<string>("PersistenceProviderData")
                        .HasColumnType("text");

                    b.Property<string>("RecordingId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<DateTimeOffset>("StartTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset?>("StopTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("TimeUnit")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("DeploymentId");

                    b.ToTable("MessageRecording");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.Property<int>("ModuleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("ModuleId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int?>("DigitalTwinMetadataId")
                        .HasColumnType("integer");

                    b.Property<string>("ModuleConfigurationAsJson")
                        .HasColumnType("text");

                    b.Property<int?>("ModulePackageId")
                        .HasColumnType("integer");

                    b.Property<int>("ModuleType")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("ModuleId");

                    b.HasIndex("DigitalTwinMetadataId");

                    b.HasIndex("ModulePackageId");

                    b.HasIndex("DeploymentId", "Name")
                        .IsUnique();

                    b.ToTable("Module");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
                    b.Property<int>("ModulePackageId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("ModulePackageId"));

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<int>("TargetRuntime")
                        .HasColumnType("integer");

                    b.HasKey("ModulePackageId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("ModulePackage");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Organization", b =>
                {
                    b.Property<int>("OrganizationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("OrganizationId"));

                    b.Property<int>("ActivationStatus")
                        .HasColumnType("integer");

                    b.Property<string>("EsriKey")
                        .HasColumnType("text");

                    b.Property<string>("ExternalId")
                        .HasColumnType("text");

                    b.Property<string>("OpenAIKey")
                        .HasColumnType("text");

                    b.Property<string>("OrgName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int>("OrgType")
                        .HasColumnType("integer");

                    b.Property<int>("ResourceTier")
                        .HasColumnType("integer");

                    b.HasKey("OrganizationId");

                    b.HasIndex("ExternalId")
                        .IsUnique();

                    b.HasIndex("OrgName")
                        .IsUnique();

                    b.ToTable("Organizations");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Query", b =>
                {
                    b.Property<int>("QueryId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("QueryId"));

                    b.Property<bool>("AIGenerated")
                        .HasColumnType("boolean");

                    b.Property<bool>("AnomalyDetectionEnabled")
                        .HasColumnType("boolean");

                    b.Property<string>("AnomalyPrompt")
                        .HasColumnType("text");

                    b.Property<string>("AnomalyPropertyNames")
                        .HasColumnType("text");

                    b.Property<bool>("Continuous")
                        .HasColumnType("boolean");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<string>("IconColor")
                        .HasColumnType("text");

                    b.Property<string>("IconName")
                        .HasColumnType("text");

                    b.Property<string>("IconShape")
                        .HasColumnType("text");

                    b.Property<string>("IconUrl")
                        .HasColumnType("text");

                    b.Property<bool>("IsRunning")
                        .HasColumnType("boolean");

                    b.Property<long>("LastAnomalyCaptureTime")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxAnomalyDataPoints")
                        .HasColumnType("integer");

                    b.Property<string>("ModelName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("PropertyNamesCollection")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("QueryName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<bool>("RelatesToDigitalTwin")
                        .HasColumnType("boolean");

                    b.Property<string>("ResultsType")
                        .HasColumnType("text");

                    b.Property<int>("RowLimit")
                        .HasColumnType("integer");

                    b.Property<int>("SaveAnomalyDataIntervalSec")
                        .HasColumnType("integer");

                    b.Property<string>("WhereClause")
                        .HasColumnType("text");

                    b.HasKey("QueryId");

                    b.HasIndex("DeploymentId", "QueryName")
                        .IsUnique();

                    b.ToTable("Query");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ResourceFile", b =>
                {
                    b.Property<int>("ResourceFileId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("ResourceFileId"));

                    b.Property<byte[]>("FileContents")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<string>("Filename")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int?>("ModuleId")
                        .HasColumnType("integer");

                    b.Property<int?>("ModulePackageId")
                        .HasColumnType("integer");

                    b.Property<string>("Parameters")
                        .HasMaxLength(4000)
                        .HasColumnType("character varying(4000)");

                    b.Property<int>("ResourceFileType")
                        .HasColumnType("integer");

                    b.HasKey("ResourceFileId");

                    b.HasIndex("ModulePackageId")
                        .IsUnique();

                    b.HasIndex("ModuleId", "ResourceFileType")
                        .IsUnique();

                    b.HasIndex("ModulePackageId", "ResourceFileType")
                        .IsUnique();

                    b.ToTable("ResourceFile");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Simulation", b =>
                {
                    b.Property<int>("SimulationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("SimulationId"));

                    b.Property<int>("CheckpointInterval")
                        .HasColumnType("integer");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset>("EndTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("RecordingId")
                        .HasColumnType("text");

                    b.Property<int>("SimulationType")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset>("StartTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<int>("StopReason")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset>("StopTime")
                        .HasColumnType("timestamp with time zone");

                    b.Property<double>("TargetSpeedup")
                        .HasColumnType("double precision");

                    b.Property<int>("TimeInterval")
                        .HasColumnType("integer");

                    b.Property<int>("TimeUnit")
                        .HasColumnType("integer");

                    b.HasKey("SimulationId");

                    b.HasIndex("DeploymentId");

                    b.ToTable("Simulation");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", b =>
                {
                    b.Property<int>("UiSettingsId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("UiSettingsId"));

                    b.Property<int>("DashboardRefreshIntervalInMilliseconds")
                        .HasColumnType("integer");

                    b.Property<int>("DefaultRefreshIntervalInMilliseconds")
                        .HasColumnType("integer");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int>("QueryResultsMapRefreshIntervalInMilliseconds")
                        .HasColumnType("integer");

                    b.Property<int>("QueryResultsTableRefreshIntervalInMilliseconds")
                        .HasColumnType("integer");

                    b.Property<int>("SimulationRefreshIntervalInMilliseconds")
                        .HasColumnType("integer");

                    b.HasKey("UiSettingsId");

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
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("WidgetId"));

                    b.Property<bool>("AIGenerated")
                        .HasColumnType("boolean");

                    b.Property<int>("AggregateFunctionType")
                        .HasColumnType("integer");

                    b.Property<bool>("AnomalyDetectionEnabled")
                        .HasColumnType("boolean");

                    b.Property<string>("AnomalyPrompt")
                        .HasColumnType("text");

                    b.Property<string>("ChartType")
                        .HasColumnType("text");

                    b.Property<int>("DeploymentId")
                        .HasColumnType("integer");

                    b.Property<int?>("DisplayIndex")
                        .HasColumnType("integer");

                    b.Property<int?>("DisplayRow")
                        .HasColumnType("integer");

                    b.Property<int?>("DisplayWidth")
                        .HasColumnType("integer");

                    b.Property<string>("GroupByField")
                        .HasColumnType("text");

                    b.Property<long>("LastAnomalyCaptureTime")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxAnomalyDataPoints")
                        .HasColumnType("integer");

                    b.Property<string>("ModelName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<bool>("RelatesToDigitalTwin")
                        .HasColumnType("boolean");

                    b.Property<int?>("RowSize")
                        .HasColumnType("integer");

                    b.Property<int>("SaveAnomalyDataIntervalSec")
                        .HasColumnType("integer");

                    b.Property<string>("StateField")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("WhereClause")
                        .HasColumnType("text");

                    b.Property<string>("WidgetName")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("WidgetId");

                    b.HasIndex("DeploymentId", "WidgetName")
                        .IsUnique();

                    b.ToTable("Widget");
                });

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
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", null)
                        .WithOne("AiAssistant")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", "DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.AiNotification", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant", null)
                        .WithMany("AiNotifications")
                        .HasForeignKey("AiAssistantId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ApiKey", b =>
                {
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

                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.DigitalTwinMetadata", "DigitalTwinMetadata")
                        .WithMany("ObjectModels")
                        .HasForeignKey("DigitalTwinMetadataId");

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
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Module", null)
                        .WithMany("ResourceFiles")
                        .HasForeignKey("ModuleId");

                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", null)
                        .WithOne("ModulePackageFile")
                        .HasForeignKey("Aldator.Modules.WebService.DataLayer.EfClasses.ResourceFile", "ModulePackageId");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Simulation", b =>
                {
                    b.HasOne("Aldator.Modules.WebService.DataLayer.EfClasses.Deployment", "Deployment")
                        .WithMany("Simulations")
                        .HasForeignKey("DeploymentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Deployment");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.UiSettings", b =>
                {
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
                    b.Navigation("ObjectModels");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.Module", b =>
                {
                    b.Navigation("ResourceFiles");
                });

            modelBuilder.Entity("Aldator.Modules.WebService.DataLayer.EfClasses.ModulePackage", b =>
                {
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
                    b.Navigation("DataExporters");
                });
#pragma warning restore 612, 618
        }
    }
}
