/*
 * Identity database context that adds a RefreshTokens table and seeds an administrator.
 * OnModelCreating lets the base class build the Identity schema, then configures refresh tokens,
 * then registers HasData rows for an admin role and a user role, the admin user, and links that
 * give the admin both roles. Role and user names come from configuration with fallbacks, so each
 * migration captures whatever values were configured when it was generated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Aldator.Modules.WebService.DataLayer.EfIdentity;

public class AldatorIdentityDbContext : IdentityDbContext<AldatorUser>
{
    /// <summary>
    /// Read only in OnModelCreating. EF Core builds the model once per context type and caches it,
    /// so configuration changes after that first build never reach the seed data.
    /// </summary>
    public IConfiguration Configuration {get; private set;}

    public DbSet<RefreshToken> RefreshTokens { get; set; } = default!;

    //Seeded users Ids.
    private const string adminUserId = "30BE2413-D33F-4C2F-AA26-8BE459A18930";
    /// <summary>
    /// Fixed key values let HasData match the seeded rows across migrations. Changing one makes the
    /// next migration delete the row and insert it again.
    /// </summary>
    private const string adminRoleId = "58465733-F065-406F-AD19-E91AFE7EAF89";
    private const string userRoleId = "498BEE9F-68E2-4198-BFC9-46CF32729E8E";

    public AldatorIdentityDbContext(DbContextOptions<AldatorIdentityDbContext> options, IConfiguration configuration)
        : base(options)
    {
        Configuration = configuration;
    }

    /// <summary>
    /// The seeded admin keeps the placeholder hash until Migrate or EnsureCreated runs with a
    /// password configured under Security:Authentication:AdminPassword; that password is then
    /// hashed into the admin row once, so a password changed later is not reset.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSeeding((context, _) =>
        {
            var adminPassword = Configuration["Security:Authentication:AdminPassword"];
            var admin = context.Set<AldatorUser>().Find(adminUserId);

            if (!string.IsNullOrEmpty(adminPassword) && admin?.PasswordHash == "<ADMIN_PASSWORD_HASH>")
            {
                admin.PasswordHash = new PasswordHasher<AldatorUser>().HashPassword(admin, adminPassword);
                context.SaveChanges();
            }
        });
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Must run first: IdentityDbContext maps the user, role and link tables here, and the seed
        // rows below target those entities.
        base.OnModelCreating(builder);

        // OIDC refresh token schema.
        var refreshToken = builder.Entity<RefreshToken>();
        refreshToken.ToTable("RefreshTokens");
        refreshToken.HasKey(x => x.Id);
        refreshToken.Property(x => x.TokenHash).IsRequired().HasMaxLength(256);
        refreshToken.Property(x => x.ReplacedByTokenHash).HasMaxLength(256);
        refreshToken.Property(x => x.FamilyId).IsRequired().HasMaxLength(64);
        refreshToken.Property(x => x.UserId).IsRequired().HasMaxLength(64);
        refreshToken.Property(x => x.ClientId).IsRequired().HasMaxLength(64);
        refreshToken.Property(x => x.Sid).HasMaxLength(64);
        refreshToken.Property(x => x.Scopes).HasMaxLength(2048);
        // TokenHash is unique, so storing the same hash twice fails on save. The other indexes let
        // queries by family, by user and client, by sid or by either expiry avoid full scans.
        refreshToken.HasIndex(x => x.TokenHash).IsUnique();
        refreshToken.HasIndex(x => new { x.UserId, x.ClientId });
        refreshToken.HasIndex(x => x.FamilyId);
        refreshToken.HasIndex(x => x.Sid);
        refreshToken.HasIndex(x => x.ExpiresAtUtc);
        refreshToken.HasIndex(x => x.AbsoluteExpiresAtUtc);

        //seed admin role
        var adminRoleName = Configuration["Security:Authentication:AdminRoleName"] ?? "Administrators";
        // Identity finds roles by NormalizedName, so "Administrators" is stored as
        // "ADMINISTRATORS".
        builder.Entity<IdentityRole>().HasData(
            new IdentityRole
            {
                Id = adminRoleId,
                Name = adminRoleName,
                NormalizedName = adminRoleName.ToUpperInvariant(),
                ConcurrencyStamp = "4e17256c-7537-4bc9-a6e1-016eeac4e34e"
            }
        );

        //seed user role
        var userRoleName = Configuration["Security:Authentication:UserRoleName"] ?? "Users";
        builder.Entity<IdentityRole>().HasData(
            new IdentityRole
            {
                Id = userRoleId,
                Name = userRoleName,
                NormalizedName = userRoleName.ToUpperInvariant(),
                ConcurrencyStamp = "e1b8da85-b608-440b-9291-32f503bf4f99"
            }
        );
        
        //create account admin
        var adminUsername = Configuration["Security:Authentication:AdminUsername"] ?? "admin@localhost.net";
        // One configured address fills both UserName and Email, and each is normalized the same
        // way. The stamps are literals, so the model stays identical between builds and migrations
        // see no change.
        AldatorUser admin = new AldatorUser {
            Id = adminUserId,
            UserName = adminUsername,
            NormalizedUserName = adminUsername.ToUpperInvariant(),
            Email = adminUsername,
            NormalizedEmail = adminUsername.ToUpperInvariant(),
            EmailConfirmed = true,
            PhoneNumber = string.Empty,
            PhoneNumberConfirmed = true,
            PasswordHash = "<ADMIN_PASSWORD_HASH>",
            SecurityStamp = "EUAWLMA7GPCCWSRKY6QSCVMDV24H5AZJ",
            ConcurrencyStamp = "5e018304-7b25-4302-94b0-3322de456ee8",
            TwoFactorEnabled = false,
            LockoutEnabled = true,
            AccessFailedCount = 0, 
            IsEnabled = true
        };
         
        builder.Entity<AldatorUser>().HasData(admin);

        //set user role to admin
        builder.Entity<IdentityUserRole<string>>().HasData(new IdentityUserRole<string>
        {
            RoleId = adminRoleId,
            UserId = adminUserId
        });

        //set user role to user
        builder.Entity<IdentityUserRole<string>>().HasData(new IdentityUserRole<string>
        {
            RoleId = userRoleId,
            UserId = adminUserId
        });
    }
}
