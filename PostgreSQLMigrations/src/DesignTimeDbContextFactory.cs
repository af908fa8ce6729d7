/*
 * Lets the EF Core tools build both contexts on PostgreSQL with this assembly as their migrations
 * assembly, so migrations for either can be added here; no database is opened for that.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfIdentity;

namespace PostgreSQLMigrations
{
    public class DesignTimeDbContextFactory :
        IDesignTimeDbContextFactory<DataContext>,
        IDesignTimeDbContextFactory<AldatorIdentityDbContext>
    {
        private const string ConnectionString = "Host=127.0.0.1;Database=aldator";

        private static readonly IConfiguration Configuration = new ConfigurationBuilder().Build();

        DataContext IDesignTimeDbContextFactory<DataContext>.CreateDbContext(string[] args)
        {
            return new DataContext(new DbContextOptionsBuilder<DataContext>()
                .UseNpgsql(ConnectionString, b => b.MigrationsAssembly("PostgreSQLMigrations")).Options, Configuration);
        }

        AldatorIdentityDbContext IDesignTimeDbContextFactory<AldatorIdentityDbContext>.CreateDbContext(string[] args)
        {
            return new AldatorIdentityDbContext(new DbContextOptionsBuilder<AldatorIdentityDbContext>()
                .UseNpgsql(ConnectionString, b => b.MigrationsAssembly("PostgreSQLMigrations")).Options, Configuration);
        }
    }
}
