/*
 * Adds a ModulePackage table owned by a deployment and links Module and ResourceFile rows to it;
 * Down removes all of it again. Up first releases the ResourceFile.ModuleId foreign key and unique
 * index so the column can become nullable. It then adds the new columns and table, rebuilds the
 * indexes with null filters, and adds the foreign keys last, once every referenced table and key
 * exists. Down runs the same steps in reverse order and restores ModuleId as a required column
 * with cascading delete from Module.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SqlServerMigrations.Migrations
{
    /// <inheritdoc />
    public partial class AddPackageTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not alter a column that a foreign key or index depends on, so both
            // are dropped here and re-created after ModuleId becomes nullable.
            migrationBuilder.DropForeignKey(
                name: "FK_ResourceFile_Module_ModuleId",
                table: "ResourceFile");

            migrationBuilder.DropIndex(
                name: "IX_ResourceFile_ModuleId_ResourceFileType",
                table: "ResourceFile");

            migrationBuilder.AlterColumn<int>(
                name: "ModuleId",
                table: "ResourceFile",
                type: "int",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "int");

            // Both new ModulePackageId columns are nullable, so existing Module and ResourceFile
            // rows stay valid with null and need no backfill.
            migrationBuilder.AddColumn<int>(
                name: "ModulePackageId",
                table: "ResourceFile",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ModulePackageId",
                table: "Module",
                type: "int",
                nullable: true);

            // This table is created before any foreign key points at it.
            migrationBuilder.CreateTable(
                name: "ModulePackage",
                columns: table => new
                {
                    ModulePackageId = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DeploymentId = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TargetRuntime = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModulePackage", x => x.ModulePackageId);
                    // Deleting a deployment cascades to its packages.
                    table.ForeignKey(
                        name: "FK_ModulePackage_Deployments_DeploymentId",
                        column: x => x.DeploymentId,
                        principalTable: "Deployments",
                        principalColumn: "DeploymentId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The filter limits uniqueness to rows that have a module. Without it, SQL Server
            // treats nulls as equal, so two package-only files with ModuleId null and the same
            // ResourceFileType would collide.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModuleId_ResourceFileType",
                table: "ResourceFile",
                columns: new[] { "ModuleId", "ResourceFileType" },
                unique: true,
                filter: "[ModuleId] IS NOT NULL");

            // Unique on ModulePackageId alone, so a package has at most one resource file, while
            // any number of rows may leave it null.
            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModulePackageId",
                table: "ResourceFile",
                column: "ModulePackageId",
                unique: true,
                filter: "[ModulePackageId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModulePackageId_ResourceFileType",
                table: "ResourceFile",
                columns: new[] { "ModulePackageId", "ResourceFileType" },
                unique: true,
                filter: "[ModulePackageId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Module_ModulePackageId",
                table: "Module",
                column: "ModulePackageId");

            migrationBuilder.CreateIndex(
                name: "IX_ModulePackage_DeploymentId",
                table: "ModulePackage",
                column: "DeploymentId");

            // No onDelete is given, so the action is NoAction. A package still referenced by a
            // module or a resource file cannot be deleted until those references are cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_Module_ModulePackage_ModulePackageId",
                table: "Module",
                column: "ModulePackageId",
                principalTable: "ModulePackage",
                principalColumn: "ModulePackageId");

            migrationBuilder.AddForeignKey(
                name: "FK_ResourceFile_ModulePackage_ModulePackageId",
                table: "ResourceFile",
                column: "ModulePackageId",
                principalTable: "ModulePackage",
                principalColumn: "ModulePackageId");

            // Re-added without cascade: deleting a module now fails while resource files still
            // reference it, instead of removing them.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceFile_Module_ModuleId",
                table: "ResourceFile",
                column: "ModuleId",
                principalTable: "Module",
                principalColumn: "ModuleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first because the ModulePackage table cannot be dropped while
            // other tables reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_Module_ModulePackage_ModulePackageId",
                table: "Module");

            migrationBuilder.DropForeignKey(
                name: "FK_ResourceFile_ModulePackage_ModulePackageId",
                table: "ResourceFile");

            migrationBuilder.DropForeignKey(
                name: "FK_ResourceFile_Module_ModuleId",
                table: "ResourceFile");

            migrationBuilder.DropTable(
                name: "ModulePackage");

            // The filtered index must be gone before ModuleId turns non-nullable, and is
            // re-created without a filter below.
            migrationBuilder.DropIndex(
                name: "IX_ResourceFile_ModuleId_ResourceFileType",
                table: "ResourceFile");

            migrationBuilder.DropIndex(
                name: "IX_ResourceFile_ModulePackageId",
                table: "ResourceFile");

            migrationBuilder.DropIndex(
                name: "IX_ResourceFile_ModulePackageId_ResourceFileType",
                table: "ResourceFile");

            migrationBuilder.DropIndex(
                name: "IX_Module_ModulePackageId",
                table: "Module");

            migrationBuilder.DropColumn(
                name: "ModulePackageId",
                table: "ResourceFile");

            migrationBuilder.DropColumn(
                name: "ModulePackageId",
                table: "Module");

            // Rows with null ModuleId receive 0 here. The unique index and foreign key re-created
            // below then need those rows to point at an existing module with distinct
            // ResourceFileType values.
            migrationBuilder.AlterColumn<int>(
                name: "ModuleId",
                table: "ResourceFile",
                type: "int",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "int",
                oldNullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ResourceFile_ModuleId_ResourceFileType",
                table: "ResourceFile",
                columns: new[] { "ModuleId", "ResourceFileType" },
                unique: true);

            // Restores cascading delete, so removing a module again removes its resource files.
            migrationBuilder.AddForeignKey(
                name: "FK_ResourceFile_Module_ModuleId",
                table: "ResourceFile",
                column: "ModuleId",
                principalTable: "Module",
                principalColumn: "ModuleId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
