/*
 * Up gives each Module an optional link to a new DigitalTwinMetadata table, which belongs to a
 * Deployment and is removed with it. Down undoes the same steps in reverse order, so the Module
 * foreign key is gone before its target table is dropped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Aldator.Modules.WebService.DataLayer.EfCode;

#nullable disable

namespace PostgreSQLMigrations.Migrations
{
    public partial class DTMetadata : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Module rows stay valid with no twin assigned and
            // need no default value.
            migrationBuilder.AddColumn<int>(
                name: "DigitalTwinMetadataId",
                table: "Module",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "DigitalTwinMetadata",
                columns: table => new
                {
                    DigitalTwinMetadataId = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeploymentId = table.Column<int>(type: "integer", nullable: false),
                    DigitalTwinName = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DigitalTwinMetadata", x => x.DigitalTwinMetadataId);
                    // Cascade means deleting a deployment also deletes its twin rows.
                    table.ForeignKey(
                        name: "FK_DigitalTwinMetadata_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Module_DigitalTwinMetadataId",
                table: "Module",
                column: "DigitalTwinMetadataId");

            migrationBuilder.CreateIndex(
                name: "IX_DigitalTwinMetadata_DeploymentId",
                table: "DigitalTwinMetadata",
                column: "DeploymentId");

            // Uniqueness holds per deployment: (PumpA, 1) and (PumpA, 2) may both exist, but a
            // second (PumpA, 1) is rejected. Because the name comes first, lookups by DeploymentId
            // alone rely on the separate index above.
            migrationBuilder.CreateIndex(
                name: "IX_DigitalTwinMetadata_DigitalTwinName_DeploymentId",
                table: "DigitalTwinMetadata",
                columns: new[] { "DigitalTwinName", "DeploymentId" },
                unique: true);

            // This is added last because the column and the target table must both exist first.
            // With no onDelete given, deleting a twin that a module still references is refused.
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
            // This drop must come before DropTable, or PostgreSQL refuses to drop a table that
            // Module still references.
            migrationBuilder.DropForeignKey(
                name: "FK_Module_DigitalTwinMetadata_DigitalTwinMetadataId",
                table: "Module");

            migrationBuilder.DropTable(
                name: "DigitalTwinMetadata");

            migrationBuilder.DropIndex(
                name: "IX_Module_DigitalTwinMetadataId",
                table: "Module");

            // Dropping the column discards every module's twin link, and running Up again does not
            // restore it.
            migrationBuilder.DropColumn(
                name: "DigitalTwinMetadataId",
                table: "Module");
        }
    }
}
