/*
 * Checks a caching database configuration in two stages. ConnectionTester first confirms the
 * server is reachable, then the AC and IS databases are each looked up on that server. Both
 * connection strings come from the resolver, which is called again whenever a message needs a
 * database name. A missing database still counts as success, with a message that migration will
 * create it; only an unreachable server or a thrown exception gives a failed result. SQL Server
 * and PostgreSQL are checked by catalog queries run from their maintenance databases, and SQLite
 * by a file check plus a test query.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Dapper;
    using Microsoft.Data.Sqlite;
    using Microsoft.Data.SqlClient;
    using Microsoft.Extensions.Logging;
    using Npgsql;
    using Aldator.Modules.Common;
    using Aldator.Modules.WebService.DatabaseConfiguration.DTO;

    public sealed class DatabaseConnectionService : IDatabaseConnectionService
    {
        private readonly ConnectionStringValidator _validator;
        private readonly ConnectionTester _tester;
        private readonly IDatabaseConnectionStringResolver _connectionStringResolver;
        private readonly ILogger<DatabaseConnectionService> _logger;

        public DatabaseConnectionService(
            ConnectionStringValidator validator, 
            ConnectionTester tester, 
            IDatabaseConnectionStringResolver connectionStringResolver,
            ILogger<DatabaseConnectionService>? logger = null)
        {
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _tester = tester ?? throw new ArgumentNullException(nameof(tester));
            _connectionStringResolver = connectionStringResolver ?? throw new ArgumentNullException(nameof(connectionStringResolver));
            // The logger is optional; every log call uses ?. so a null logger just skips logging.
            _logger = logger;
        }

        public async Task<DatabaseValidationResultInternal> ValidateAndTestConnectionAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default)
        {
            try
            {
                // This check has to run first, so that an unreachable server is reported with the
                // tester's error instead of an exception from the database lookup.
                var (success, serverError) = await _tester.TestServerConnectivityAsync(configuration, cancellationToken);
              
                if (!success)
                {
                    // A failed server test leaves Success unset, marks both the connection string
                    // and the configuration invalid, and makes the tester's error the only entry
                    // in Errors.
                    return new DatabaseValidationResultInternal
                    {
                        Provider = configuration.Provider,
                        IsConnectionStringValid = false,
                        IsConfigurationValid = false,
                        Message = $"Cannot connect to the '{configuration.Provider.GetDisplayName()}' database server. {serverError}",
                        Errors = [serverError]
                    };
                }
                
                // ac and is tell whether the AC and IS databases exist; any error during the
                // lookup propagates to the catch below.
                var (ac, @is) = await TestIfDatabasesExistsAsync(configuration);

                // Even with a missing database the result has Success = true; the message names
                // only the databases that are missing.
                if (!ac || !@is)
                {
                    var message = "Connected to server successfully, but ";

                    if (!ac && !@is)
                    {
                        // Each name is resolved again from the configuration, so stored passwords
                        // are decrypted once more; for SQLite the name shown is the Data Source
                        // path.
                        message += $"the '{GetDatabaseName(configuration.Provider, GetACConnectionString(configuration))}' and " +
                            $"'{GetDatabaseName(configuration.Provider, GetISConnectionString(configuration))}' databases do not exist yet. They will be created during database migration.";
                    }
                    else if (!ac)
                    {
                        // Example: ac = false and is = true reaches this branch, so the message
                        // reads "Connected to server successfully, but the '<AC name>' database
                        // does not exist yet..." and leaves out IS.
                        message += $"the '{GetDatabaseName(configuration.Provider, GetACConnectionString(configuration))}' database does not exist yet. It will be created during database migration.";
                    }
                    else if (!@is)
                    {
                        message += $"the '{GetDatabaseName(configuration.Provider, GetISConnectionString(configuration))}' database does not exist yet. It will be created during database migration.";
                    }

                    return new DatabaseValidationResultInternal
                    {
                        Success = true,
                        Provider = configuration.Provider,
                        IsConnectionStringValid = true,
                        IsConfigurationValid = true,
                        Message = message
                    };
                }

                // Reached only when both databases were found.
                return new DatabaseValidationResultInternal
                {
                    Success = true,
                    Provider = configuration.Provider,
                    IsConnectionStringValid = true,
                    IsConfigurationValid = true,
                    Message = $"Successfully connected to the '{configuration.Provider.GetDisplayName()}' database server."
                };
            }
            catch (Exception ex)
            {
                // One builder holds two renderings of the exception: the WriteTo text goes to the
                // log, and after Clear the WriteToNoCallstack text becomes the returned message.
                var messageBuilder = new System.Text.StringBuilder();

                ex.WriteTo(messageBuilder);
                var message = $"Connection test failed for '{configuration.Provider.GetDisplayName()}': {messageBuilder.ToString()}.";

                _logger?.LogError(message);

                messageBuilder.Clear();

                ex.WriteToNoCallstack(messageBuilder);

                // IsConnectionStringValid is reported as true here even though the test threw,
                // while IsConfigurationValid is false.
                return new DatabaseValidationResultInternal
                {
                    Success = false,
                    Provider = configuration.Provider,
                    IsConnectionStringValid = true,
                    IsConfigurationValid = false,
                    Message = $"Connection test failed for '{configuration.Provider.GetDisplayName()}': {messageBuilder.ToString()}"
                };
            }
        }

        /// <summary>
        /// Tests if specified connection string points to existing database on the server
        /// </summary>
        private async Task<(bool ac, bool @is)> TestIfDatabasesExistsAsync(ActiveCachingDBConfig configuration)
        {
            // Both flags start false, and the default branch also returns (false, false), so an
            // unknown provider and truly missing databases give the same result; a resolver or
            // connection error is rethrown.
            var result = (ac: false, @is: false);

            try
            {
                switch (configuration.Provider)
                {
                    case DatabaseProvider.SqlServer:
                        // AC is checked before IS; if the AC check throws, the IS check never runs
                        // and the catch rethrows the error.
                        result.ac = await TestMSSQLDatabaseExistsAsync(GetACConnectionString(configuration));
                        result.@is = await TestMSSQLDatabaseExistsAsync(GetISConnectionString(configuration));
                        break;

                    case DatabaseProvider.PostgreSQL:
                        result.ac = await TestPostgreSQLDatabaseExistsAsync(GetACConnectionString(configuration));
                        result.@is = await TestPostgreSQLDatabaseExistsAsync(GetISConnectionString(configuration));
                        break;

                    case DatabaseProvider.Sqlite:
                         result.ac = await TestSQLiteDatabaseExistsAsync(GetACConnectionString(configuration));
                        result.@is = await TestSQLiteDatabaseExistsAsync(GetISConnectionString(configuration));
                        break;

                    default:
                        return (false, false);
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        private async Task<bool> TestMSSQLDatabaseExistsAsync(string connectionString)
        {
            // Parse connection string to get database name
            var builder = new SqlConnectionStringBuilder(connectionString);
            // The target's Initial Catalog is read before the builder is pointed at master.
            var databaseName = builder.InitialCatalog;

            // Connect to master database to check if target database exists
            builder.InitialCatalog = "master";
           
            // Connecting to master rather than to the target means a missing target doesn't break
            // the open; a bad server or credentials still throw here.
            using var connection = new SqlConnection(builder.ConnectionString);
            
            await connection.OpenAsync();

            // Check if database exists in sys.databases
            var queryText = "SELECT COUNT(*) FROM sys.databases WHERE name = @databaseName";
            // Dapper binds the anonymous object's databaseName to @databaseName, so the name goes
            // in as a parameter and is not spliced into the SQL text.
            var count = await connection.ExecuteScalarAsync<int>(queryText, new { databaseName });

            return count > 0;
        }

        /// <summary>
        /// Same approach as the SQL Server check, using the postgres database and the pg_database
        /// catalog.
        /// </summary>
        private async Task<bool> TestPostgreSQLDatabaseExistsAsync(string connectionString)
        {
            // Parse connection string to get database name
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            var databaseName = builder.Database;

            // Connect to postgres database to check if target database exists
            builder.Database = "postgres";
            
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            // Check if database exists in pg_database
            var queryText = "SELECT COUNT(*) FROM pg_database WHERE datname = @databaseName";
            var count = await connection.ExecuteScalarAsync<int>(queryText, new { databaseName });

            return count > 0;
        }

        /// <summary>
        /// Returns false when there is no Data Source and true for :memory: without opening
        /// anything; for a file it returns true only if the file opens and answers a query.
        /// </summary>
        private async Task<bool> TestSQLiteDatabaseExistsAsync(string connectionString)
        {
            var dataSource = ExtractDataSource(connectionString);

            // An empty result from ExtractDataSource means no usable Data Source key was found.
            if (string.IsNullOrEmpty(dataSource))
            {
                return false;
            }

            // SQLite: Check if database file exists
            if (dataSource.Equals(":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return true; // In-memory database always "exists"
            }

            // File.Exists resolves a relative path against the process's current directory.
            if (File.Exists(dataSource))
            {
                // Try to actually connect to the database file
                try
                {
                    using var connection = new SqliteConnection(connectionString);
                    await connection.OpenAsync();

                    // Execute a simple query to verify it's a valid SQLite database
                    await connection.ExecuteScalarAsync<int>("SELECT 1");
    
                    return true;
                }
                catch
                {
                    // File exists but might not be a valid SQLite database
                    return false;
                }
            }

            return false;
        }

        // Helper methods
        private string GetDatabaseName(DatabaseProvider provider, string connectionString)
        {
            // The result is used only in messages, so any parsing failure or unlisted provider
            // gives "unknown" instead of throwing.
            try
            {
                switch (provider)
                {
                    case DatabaseProvider.SqlServer:
                        var sqlBuilder = new SqlConnectionStringBuilder(connectionString);
                        return sqlBuilder.InitialCatalog;

                    case DatabaseProvider.PostgreSQL:
                        var pgBuilder = new NpgsqlConnectionStringBuilder(connectionString);
                        return pgBuilder.Database;

                    case DatabaseProvider.Sqlite:
                        return ExtractDataSource(connectionString);

                    default:
                        return "unknown";
                }
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Example: "Data Source=cache.db; Cache=Shared" splits into two parts, and the first gives
        /// "cache.db". The key has to be exactly "Data Source", with any case and surrounding
        /// spaces. A part whose value contains '=' splits into more than two pieces and is skipped,
        /// and when nothing matches the result is an empty string.
        /// </summary>
        private string ExtractDataSource(string connectionString)
        {
            // SQLite connection strings typically look like: "Data Source=filename.db"
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var keyValue = part.Split('=', StringSplitOptions.None);
                if (keyValue.Length == 2 && keyValue[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    return keyValue[1].Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Each call goes through the resolver and may decrypt the stored password again; nothing
        /// is cached between calls.
        /// </summary>
        private string GetACConnectionString(ActiveCachingDBConfig configuration)
        {
            return _connectionStringResolver.Resolve(configuration.Provider, configuration.ACDatabase);
        }

        private string GetISConnectionString(ActiveCachingDBConfig configuration)
        {
            return _connectionStringResolver.Resolve(configuration.Provider, configuration.ISDatabase);
        }
    }
}
