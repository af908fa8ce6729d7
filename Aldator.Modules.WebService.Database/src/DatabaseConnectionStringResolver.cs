/*
 * Turns stored connection settings into a usable connection string for each provider. For SQL
 * Server and PostgreSQL, a protected password, if present, is decrypted with the key fetched by
 * its KeyId and written into the string. SQLite strings pass through unchanged. The fetched key
 * array is zeroed once decryption finishes or fails.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.DatabaseConfiguration;

public sealed class DatabaseConnectionStringResolver : IDatabaseConnectionStringResolver
{
    private readonly IDatabaseEncryptionKeyProvider _keyProvider;
    
    public DatabaseConnectionStringResolver(IDatabaseEncryptionKeyProvider keyProvider)
    {
        _keyProvider = keyProvider;
    }

    public string Resolve(
        DatabaseProvider provider,
        DatabaseConnectionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // An unlisted provider value throws rather than returning a default string.
        return provider switch
        {
            DatabaseProvider.SqlServer =>ResolveSqlServerConnectionString(settings),
            DatabaseProvider.PostgreSQL => ResolvePostgreSqlConnectionString(settings),
            DatabaseProvider.Sqlite => settings.ConnectionString,
            _ => throw new NotSupportedException($"Database provider '{provider}' is not supported.")
        };
    }

    private string ResolveSqlServerConnectionString(DatabaseConnectionSettings settings)
    {
        var builder = new SqlConnectionStringBuilder(settings.ConnectionString);

        // Integrated security must not keep a stale password.
        if (builder.IntegratedSecurity)
        {
            // Any Password key in the stored string is dropped, and ProtectedPassword is never
            // consulted on this path.
            builder.Remove("Password");
            return builder.ConnectionString;
        }

        if (settings.ProtectedPassword is null)
        {
            // With no protected password, the string is returned after a round trip through the
            // builder, so any plain password it already holds is kept.
            return builder.ConnectionString;
        }

        builder.Password = UnprotectPassword(settings.ProtectedPassword);

        return builder.ConnectionString;
    }

    private string ResolvePostgreSqlConnectionString(DatabaseConnectionSettings settings)
    {
        var builder = new NpgsqlConnectionStringBuilder(settings.ConnectionString);

        if (settings.ProtectedPassword is null)
        {
            return builder.ConnectionString;
        }

        builder.Password = UnprotectPassword(settings.ProtectedPassword);

        return builder.ConnectionString;
    }

    private string UnprotectPassword(ProtectedSecret secret)
    {
        ArgumentNullException.ThrowIfNull(secret);

        // Only format version 1 is accepted; any other version fails before a key is fetched.
        if (secret.Version != 1)
        {
            throw new NotSupportedException(
                $"Protected database password version '{secret.Version}' is not supported.");
        }

        if (string.IsNullOrWhiteSpace(secret.KeyId))
        {
            throw new InvalidOperationException(
                "The protected database password does not contain a KeyId.");
        }
        
        var key = _keyProvider.GetKey(secret.KeyId);
        
        try
        {
            // The length is checked again here because the key arrives through an interface.
            if (key.Length != 32)
            {
                throw new CryptographicException(
                    $"The database encryption key '{secret.KeyId}' has an invalid length of {key.Length} bytes. " +
                    "An AES-256 key must contain 32 bytes.");
            }

            return Encrypter.Decrypt(secret, key);
        }
        finally
        {
            // This runs whether the length check or the decryption throws, so the key bytes don't
            // outlive this call.
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
