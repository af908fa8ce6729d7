using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814


namespace PostgreSQLMigrations.Migrations
{
    /// <inheritdoc />
    public partial class CreateActiveCachingServiceSchema : Migration
    {
    }
}
