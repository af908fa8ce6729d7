/*
 * Up creates every table with its keys and indexes, as the Designer's model describes them.
 * Down reverses the migration by dropping every table it manages, one DropTable call per table, in a
 * fixed order that ends with Organizations. The DbContext attribute binds it to DataContext, and
 * the Migration attribute supplies the identifier EF Core records in its migrations history.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Aldator.Modules.WebService.DataLayer.EfCode;

#nullable disable

namespace PostgreSQLMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DataContext))]
    [Migration("20260827182052_CreateActiveCachingServiceSchema")]
    public partial class CreateActiveCachingServiceSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    AccountId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AccountName = table.Column<string>(type: "text", nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Accounts", x => x.AccountId);
                });

            migrationBuilder.CreateTable(
                name: "Organizations",
                columns: table => new
                {
                    OrganizationId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ActivationStatus = table.Column<int>(type: "integer", nullable: false),
                    EsriKey = table.Column<string>(type: "text", nullable: true),
                    ExternalId = table.Column<string>(type: "text", nullable: true),
                    OpenAIKey = table.Column<string>(type: "text", nullable: true),
                    OrgName = table.Column<string>(type: "text", nullable: false),
                    OrgType = table.Column<int>(type: "integer", nullable: false),
                    ResourceTier = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Organizations", x => x.OrganizationId);
                });

            migrationBuilder.CreateTable(
                name: "AccountOrganizations",
                columns: table => new
                {
                    AccountId = table.Column<int>(type: "integer", nullable: false),
                    OrganizationId = table.Column<int>(type: "integer", nullable: false),
                    InvitationCode = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    InvitationStatus = table.Column<int>(type: "integer", nullable: false),
                    InviteSent = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    MembershipRole = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountOrganizations", x => new { x.AccountId, x.OrganizationId });
                    table.ForeignKey(
                        name: "FK_AccountOrganizations_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "AccountId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AccountOrganizations_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Deployments",
                columns: table => new
                {
                    DeploymentId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AldatorConnectionString = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    ExternalId = table.Column<string>(type: "text", nullable: true),
                    HealthCheck = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    OrganizationId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Deployments", x => x.DeploymentId);
                    table.ForeignKey(
                        name: "FK_Deployments_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AiAssistants",
                columns: table => new
                {
                    AiAssistantId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AiEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    ConsentGiven = table.Column<bool>(type: "boolean", nullable: false),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    DetectionRefreshInterval = table.Column<int>(type: "integer", nullable: false),
                    SaveAnomalyDataIntervalSec = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiAssistants", x => x.AiAssistantId);
                    table.ForeignKey(
                        name: "FK_AiAssistants_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ApiKeys",
                columns: table => new
                {
                    ApiKeyId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    KeyValue = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiKeys", x => x.ApiKeyId);
                    table.ForeignKey(
                        name: "FK_ApiKeys_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Connection",
                columns: table => new
                {
                    ConnectionId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ConnectionName = table.Column<string>(type: "text", nullable: false),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Connection", x => x.ConnectionId);
                    table.ForeignKey(
                        name: "FK_Connection_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DeploymentResources",
                columns: table => new
                {
                    DeploymentResourceId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    FileContent = table.Column<byte[]>(type: "bytea", nullable: true),
                    Metadata = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeploymentResources", x => x.DeploymentResourceId);
                    table.ForeignKey(
                        name: "FK_DeploymentResources_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "MessageRecording",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: true),
                    Duration = table.Column<int>(type: "integer", nullable: false),
                    ExportTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    MaxRecordingSize = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    PersistenceProviderData = table.Column<string>(type: "text", nullable: true),
                    RecordingId = table.Column<string>(type: "text", nullable: false),
                    StartTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    StopTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TimeUnit = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageRecording", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MessageRecording_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId");
                });

            migrationBuilder.CreateTable(
                name: "ModulePackage",
                columns: table => new
                {
                    ModulePackageId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    TargetRuntime = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModulePackage", x => x.ModulePackageId);
                    table.ForeignKey(
                        name: "FK_ModulePackage_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Query",
                columns: table => new
                {
                    QueryId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AIGenerated = table.Column<bool>(type: "boolean", nullable: false),
                    AnomalyDetectionEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    AnomalyPrompt = table.Column<string>(type: "text", nullable: true),
                    AnomalyPropertyNames = table.Column<string>(type: "text", nullable: true),
                    Continuous = table.Column<bool>(type: "boolean", nullable: false),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    IconColor = table.Column<string>(type: "text", nullable: true),
                    IconName = table.Column<string>(type: "text", nullable: true),
                    IconShape = table.Column<string>(type: "text", nullable: true),
                    IconUrl = table.Column<string>(type: "text", nullable: true),
                    IsRunning = table.Column<bool>(type: "boolean", nullable: false),
                    LastAnomalyCaptureTime = table.Column<long>(type: "bigint", nullable: false),
                    MaxAnomalyDataPoints = table.Column<int>(type: "integer", nullable: false),
                    ModelName = table.Column<string>(type: "text", nullable: false),
                    PropertyNamesCollection = table.Column<string>(type: "text", nullable: false),
                    QueryName = table.Column<string>(type: "text", nullable: false),
                    RelatesToDigitalTwin = table.Column<bool>(type: "boolean", nullable: false),
                    ResultsType = table.Column<string>(type: "text", nullable: true),
                    RowLimit = table.Column<int>(type: "integer", nullable: false),
                    SaveAnomalyDataIntervalSec = table.Column<int>(type: "integer", nullable: false),
                    WhereClause = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Query", x => x.QueryId);
                    table.ForeignKey(
                        name: "FK_Query_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Simulation",
                columns: table => new
                {
                    SimulationId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    CheckpointInterval = table.Column<int>(type: "integer", nullable: false),
                    EndTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RecordingId = table.Column<string>(type: "text", nullable: true),
                    SimulationType = table.Column<int>(type: "integer", nullable: false),
                    StartTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    StopReason = table.Column<int>(type: "integer", nullable: false),
                    StopTime = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    TargetSpeedup = table.Column<double>(type: "double precision", nullable: false),
                    TimeInterval = table.Column<int>(type: "integer", nullable: false),
                    TimeUnit = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Simulation", x => x.SimulationId);
                    table.ForeignKey(
                        name: "FK_Simulation_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UiSettings",
                columns: table => new
                {
                    UiSettingsId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardRefreshIntervalInMilliseconds = table.Column<int>(type: "integer", nullable: false),
                    DefaultRefreshIntervalInMilliseconds = table.Column<int>(type: "integer", nullable: false),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    QueryResultsMapRefreshIntervalInMilliseconds = table.Column<int>(type: "integer", nullable: false),
                    QueryResultsTableRefreshIntervalInMilliseconds = table.Column<int>(type: "integer", nullable: false),
                    SimulationRefreshIntervalInMilliseconds = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UiSettings", x => x.UiSettingsId);
                    table.ForeignKey(
                        name: "FK_UiSettings_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Widget",
                columns: table => new
                {
                    WidgetId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AIGenerated = table.Column<bool>(type: "boolean", nullable: false),
                    AggregateFunctionType = table.Column<int>(type: "integer", nullable: false),
                    AnomalyDetectionEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    AnomalyPrompt = table.Column<string>(type: "text", nullable: true),
                    ChartType = table.Column<string>(type: "text", nullable: true),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    DisplayIndex = table.Column<int>(type: "integer", nullable: true),
                    DisplayRow = table.Column<int>(type: "integer", nullable: true),
                    DisplayWidth = table.Column<int>(type: "integer", nullable: true),
                    GroupByField = table.Column<string>(type: "text", nullable: true),
                    LastAnomalyCaptureTime = table.Column<long>(type: "bigint", nullable: false),
                    MaxAnomalyDataPoints = table.Column<int>(type: "integer", nullable: false),
                    ModelName = table.Column<string>(type: "text", nullable: false),
                    RelatesToDigitalTwin = table.Column<bool>(type: "boolean", nullable: false),
                    RowSize = table.Column<int>(type: "integer", nullable: true),
                    SaveAnomalyDataIntervalSec = table.Column<int>(type: "integer", nullable: false),
                    StateField = table.Column<string>(type: "text", nullable: false),
                    WhereClause = table.Column<string>(type: "text", nullable: true),
                    WidgetName = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Widget", x => x.WidgetId);
                    table.ForeignKey(
                        name: "FK_Widget_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AiNotifications",
                columns: table => new
                {
                    AiNotificationId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AiAssistantId = table.Column<int>(type: "integer", nullable: false),
                    AnomalyStartTime = table.Column<long>(type: "bigint", nullable: true),
                    GroupName = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    InstanceId = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    Message = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    ModuleName = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    Property = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    QueryName = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    Timestamp = table.Column<long>(type: "bigint", nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    WidgetName = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiNotifications", x => x.AiNotificationId);
                    table.ForeignKey(
                        name: "FK_AiNotifications_AiAssistants_AiAssistantId",
                        column: x => x.AiAssistantId,
                        principalTable: "AiAssistants",
                        principalColumn: "AiAssistantId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ConnectionParameter",
                columns: table => new
                {
                    ConnectionParameterId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Argument = table.Column<string>(type: "text", nullable: true),
                    ConnectionId = table.Column<int>(type: "integer", nullable: false),
                    ParameterName = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionParameter", x => x.ConnectionParameterId);
                    table.ForeignKey(
                        name: "FK_ConnectionParameter_Connection_ConnectionId",
                        column: x => x.ConnectionId,
                        principalTable: "Connection",
                        principalColumn: "ConnectionId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Module",
                columns: table => new
                {
                    ModuleId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    ModuleConfigurationAsJson = table.Column<string>(type: "text", nullable: true),
                    ModulePackageId = table.Column<int>(type: "integer", nullable: true),
                    ModuleType = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Module", x => x.ModuleId);
                    table.ForeignKey(
                        name: "FK_Module_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Module_ModulePackage_ModulePackageId",
                        column: x => x.ModulePackageId,
                        principalTable: "ModulePackage",
                        principalColumn: "ModulePackageId");
                });

            migrationBuilder.CreateTable(
                name: "DataExporters",
                columns: table => new
                {
                    DataExporterId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DataExporterName = table.Column<string>(type: "text", nullable: false),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: true),
                    WidgetId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataExporters", x => x.DataExporterId);
                    table.ForeignKey(
                        name: "FK_DataExporters_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataExporters_Widget_WidgetId",
                        column: x => x.WidgetId,
                        principalTable: "Widget",
                        principalColumn: "WidgetId");
                });

            migrationBuilder.CreateTable(
                name: "ResourceFile",
                columns: table => new
                {
                    ResourceFileId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FileContents = table.Column<byte[]>(type: "bytea", nullable: false),
                    Filename = table.Column<string>(type: "text", nullable: false),
                    ModuleId = table.Column<int>(type: "integer", nullable: true),
                    ModulePackageId = table.Column<int>(type: "integer", nullable: true),
                    Parameters = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    ResourceFileType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ResourceFile", x => x.ResourceFileId);
                    table.ForeignKey(
                        name: "FK_ResourceFile_ModulePackage_ModulePackageId",
                        column: x => x.ModulePackageId,
                        principalTable: "ModulePackage",
                        principalColumn: "ModulePackageId");
                    table.ForeignKey(
                        name: "FK_ResourceFile_Module_ModuleId",
                        column: x => x.ModuleId,
                        principalTable: "Module",
                        principalColumn: "ModuleId");
                });

            migrationBuilder.CreateTable(
                name: "DataExporterParameter",
                columns: table => new
                {
                    DataExporterParameterId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Argument = table.Column<string>(type: "text", nullable: true),
                    DataExporterId = table.Column<int>(type: "integer", nullable: false),
                    ParameterName = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataExporterParameter", x => x.DataExporterParameterId);
                    table.ForeignKey(
                        name: "FK_DataExporterParameter_DataExporters_DataExporterId",
                        column: x => x.DataExporterId,
                        principalTable: "DataExporters",
                        principalColumn: "DataExporterId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AccountOrganizations_InvitationCode",
                table: "AccountOrganizations",
                column: "InvitationCode",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AccountOrganizations_OrganizationId",
                table: "AccountOrganizations",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Accounts_AccountName",
                table: "Accounts",
                column: "AccountName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AiAssistants_DeploymentId",
                table: "AiAssistants",
                column: "DeploymentId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AiAssistants_DeploymentId_AiAssistantId",
                table: "AiAssistants",
                columns: new[] { "DeploymentId", "AiAssistantId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AiNotifications_AiAssistantId",
                table: "AiNotifications",
                column: "AiAssistantId");

            migrationBuilder.CreateIndex(
                name: "IX_AiNotifications_AiNotificationId_ModuleName_Timestamp",
                table: "AiNotifications",
                columns: new[] { "AiNotificationId", "ModuleName", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_DeploymentId",
                table: "ApiKeys",
                column: "DeploymentId");

            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_KeyValue",
                table: "ApiKeys",
                column: "KeyValue",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Connection_DeploymentId_ConnectionName",
                table: "Connection",
                columns: new[] { "DeploymentId", "ConnectionName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionParameter_ConnectionId_ParameterName",
                table: "ConnectionParameter",
                columns: new[] { "ConnectionId", "ParameterName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataExporterParameter_DataExporterId_ParameterName",
                table: "DataExporterParameter",
                columns: new[] { "DataExporterId", "ParameterName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataExporters_DeploymentId_DataExporterName",
                table: "DataExporters",
                columns: new[] { "DeploymentId", "DataExporterName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataExporters_WidgetId",
                table: "DataExporters",
                column: "WidgetId");

            migrationBuilder.CreateIndex(
                name: "IX_DeploymentResources_DeploymentId_DeploymentResourceId",
                table: "DeploymentResources",
                columns: new[] { "DeploymentId", "DeploymentResourceId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Deployments_ExternalId",
                table: "Deployments",
                column: "ExternalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Deployments_OrganizationId_Name",
                table: "Deployments",
                columns: new[] { "OrganizationId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MessageRecording_DeploymentId",
                table: "MessageRecording",
                column: "DeploymentId");

            migrationBuilder.CreateIndex(
                name: "IX_Module_DeploymentId_Name",
                table: "Module",
                columns: new[] { "DeploymentId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Module_ModulePackageId",
                table: "Module",
                column: "ModulePackageId");

            migrationBuilder.CreateIndex(
                name: "IX_ModulePackage_DeploymentId",
                table: "ModulePackage",
                column: "DeploymentId");

            migrationBuilder.CreateIndex(
                name: "IX_Organizations_ExternalId",
                table: "Organizations",
                column: "ExternalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Organizations_OrgName",
                table: "Organizations",
                column: "OrgName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Query_DeploymentId_QueryName",
                table: "Query",
                columns: new[] { "DeploymentId", "QueryName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModuleId_ResourceFileType",
                table: "ResourceFile",
                columns: new[] { "ModuleId", "ResourceFileType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModulePackageId",
                table: "ResourceFile",
                column: "ModulePackageId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModulePackageId_ResourceFileType",
                table: "ResourceFile",
                columns: new[] { "ModulePackageId", "ResourceFileType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Simulation_DeploymentId",
                table: "Simulation",
                column: "DeploymentId");

            migrationBuilder.CreateIndex(
                name: "IX_UiSettings_DeploymentId",
                table: "UiSettings",
                column: "DeploymentId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UiSettings_DeploymentId_UiSettingsId",
                table: "UiSettings",
                columns: new[] { "DeploymentId", "UiSettingsId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Widget_DeploymentId_WidgetName",
                table: "Widget",
                columns: new[] { "DeploymentId", "WidgetName" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL refuses to drop a table while a foreign key from another table still
            // points at it, so any referencing table must be dropped before the table it
            // references; keep that order when adding or moving drops.
            migrationBuilder.DropTable(
                name: "AccountOrganizations");

            migrationBuilder.DropTable(
                name: "AiNotifications");

            migrationBuilder.DropTable(
                name: "ApiKeys");

            migrationBuilder.DropTable(
                name: "ConnectionParameter");

            migrationBuilder.DropTable(
                name: "DataExporterParameter");

            migrationBuilder.DropTable(
                name: "DeploymentResources");

            migrationBuilder.DropTable(
                name: "MessageRecording");

            migrationBuilder.DropTable(
                name: "Query");

            migrationBuilder.DropTable(
                name: "ResourceFile");

            migrationBuilder.DropTable(
                name: "Simulation");

            migrationBuilder.DropTable(
                name: "UiSettings");

            // Accounts is dropped only after AccountOrganizations, so a key from that table cannot
            // block this drop.
            migrationBuilder.DropTable(
                name: "Accounts");

            migrationBuilder.DropTable(
                name: "AiAssistants");

            migrationBuilder.DropTable(
                name: "Connection");

            migrationBuilder.DropTable(
                name: "DataExporters");

            migrationBuilder.DropTable(
                name: "Module");

            migrationBuilder.DropTable(
                name: "Widget");

            // ModulePackage follows Module and Widget, keeping it after every table listed before
            // it.
            migrationBuilder.DropTable(
                name: "ModulePackage");

            migrationBuilder.DropTable(
                name: "Deployments");

            // Organizations goes last, so no other table from this list remains to reference it.
            migrationBuilder.DropTable(
                name: "Organizations");
        }
    }
}
