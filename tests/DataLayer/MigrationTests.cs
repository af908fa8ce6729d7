using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfIdentity;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Backend.Tests.DataLayer;

public class MigrationTests
{
    [Fact]
    public void Migrate_CreatesTheDataContextSchemaOnAnEmptyDatabase()
    {
        using var context = new DataContext(new DbContextOptionsBuilder<DataContext>()
            .UseNpgsql(TestPostgres.NewDatabase(), b => b.MigrationsAssembly("PostgreSQLMigrations")).Options,
            new ConfigurationBuilder().Build());
        try
        {
            context.Database.Migrate();

            Assert.Equal(3, context.Database.GetAppliedMigrations().Count());
            var org = new Organization { OrgName = "org", Deployments = [new Deployment { Name = "dep" }] };
            context.Organizations.Add(org);
            context.SaveChanges();
            Assert.Equal(org.OrganizationId, context.Deployments.Single(d => d.Name == "dep").OrganizationId);
        }
        finally
        {
            context.Database.EnsureDeleted();
        }
    }

    [Fact]
    public void Migrate_CreatesTheIdentitySchemaAndSetsTheConfiguredAdminPasswordOnce()
    {
        string database = TestPostgres.NewDatabase();
        AldatorIdentityDbContext Create(string adminPassword) => new(new DbContextOptionsBuilder<AldatorIdentityDbContext>()
            .UseNpgsql(database, b => b.MigrationsAssembly("PostgreSQLMigrations")).Options,
            new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string> { ["Security:Authentication:AdminPassword"] = adminPassword }).Build());

        using var context = Create("First!Pass1");
        try
        {
            context.Database.Migrate();
            // A later start with another setting keeps the password already set.
            using (var later = Create("Second!Pass2"))
            {
                later.Database.Migrate();
            }

            var admin = context.Users.AsNoTracking().Single(u => u.UserName == "admin@localhost.net");
            Assert.Equal(PasswordVerificationResult.Success,
                new PasswordHasher<AldatorUser>().VerifyHashedPassword(admin, admin.PasswordHash, "First!Pass1"));
            Assert.Equal(2, context.UserRoles.Count(r => r.UserId == admin.Id));
        }
        finally
        {
            context.Database.EnsureDeleted();
        }
    }
}
