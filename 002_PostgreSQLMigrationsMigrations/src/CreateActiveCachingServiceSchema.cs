/*
 * Reverses the migration by dropping every table it manages, one DropTable call per table, in a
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
