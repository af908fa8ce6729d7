using System.Security.Cryptography;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;

namespace Backend.Tests.DataLayer;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class ProtectedSecretTests
{
    [Fact]
    public async Task PasswordMovedIntoAProtectedSecretIsResolvedBackAndOpensPostgreSql()
    {
        var builder = new NpgsqlConnectionStringBuilder(TestPostgres.ConnectionString());
        string password = builder.Password;
        builder.Remove("Password");
        string keyId = Guid.NewGuid().ToString("N");
        byte[] key = RandomNumberGenerator.GetBytes(32);
        new DatabaseEncryptionKeyProvider().StoreKey(keyId, key);
        try
        {
            var settings = new DatabaseConnectionSettings
            {
                ConnectionString = builder.ConnectionString,
                ProtectedPassword = Encrypter.Encrypt(password, keyId, key)
            };

            // A new provider has no cached key, so it loads it from the host's store (systemd-creds here).
            string resolved = new DatabaseConnectionStringResolver(new DatabaseEncryptionKeyProvider())
                .Resolve(DatabaseProvider.PostgreSQL, settings);
            var (ok, error) = await new ConnectionTester(NullLogger<ConnectionTester>.Instance)
                .TestServerConnectivityAsync(new ActiveCachingDBConfig { Provider = DatabaseProvider.PostgreSQL,
                    ACDatabase = settings with { ConnectionString = resolved }, ISDatabase = settings with { ConnectionString = resolved } });

            Assert.Equal(password, new NpgsqlConnectionStringBuilder(resolved).Password);
            Assert.True(ok, error);

            // A secret of another version, one whose key this host lacks and a changed one are refused.
            var resolver = new DatabaseConnectionStringResolver(new DatabaseEncryptionKeyProvider());
            var secret = settings.ProtectedPassword;
            Assert.Throws<NotSupportedException>(() => resolver.Resolve(DatabaseProvider.PostgreSQL,
                settings with { ProtectedPassword = secret with { Version = 2 } }));
            Assert.Contains("was not found on this host", Assert.Throws<InvalidOperationException>(() => resolver.Resolve(
                DatabaseProvider.PostgreSQL, settings with { ProtectedPassword = secret with { KeyId = Guid.NewGuid().ToString("N") } })).Message);
            Assert.ThrowsAny<CryptographicException>(() => resolver.Resolve(DatabaseProvider.PostgreSQL,
                settings with { ProtectedPassword = secret with { CipherText = Convert.ToBase64String(new byte[8]) } }));
        }
        finally
        {
            File.Delete(Path.Combine(SystemdCredsSecretStore.CredentialStoreDirectory, "aldator-db-key-" + keyId));
        }
    }
}
