/*
 * Applying this migration runs Up, which builds a single join table; the attributes tie the
 * migration to DataContext and give the id that EF Core uses to order migrations and record them
 * as applied.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Aldator.Modules.WebService.DataLayer.EfCode;

#nullable disable

namespace PostgreSQLMigrations.Migrations;

/// <inheritdoc />
[DbContext(typeof(DataContext))]
[Migration("20260827182052_CreateActiveCachingServiceSchema")]
public partial class CreateActiveCachingServiceSchema : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both uuid columns must be non-null because together they form the primary key.
        migrationBuilder.CreateTable(
            name: "AccountOrganizations",
            columns: table => new
            {
                AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                OrganizationId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // Listing AccountId first makes the key's index lead with it, and inserting the
                // same pair twice fails with a key violation.
                table.PrimaryKey("PK_AccountOrganizations", x => new { x.AccountId, x.OrganizationId });
                // The null schema argument means the default schema, so Accounts must already
                // exist there when this runs.
                table.ForeignKey("FK_AccountOrganizations_Accounts_AccountId", x => x.AccountId, "Accounts", "AccountId", null, onDelete: ReferentialAction.Cascade);
                // Any row whose OrganizationId has no match in Organizations is rejected.
                table.ForeignKey("FK_AccountOrganizations_Organizations_OrganizationId", x => x.OrganizationId, "Organizations", "OrganizationId", null, onDelete: ReferentialAction.Cascade);
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
