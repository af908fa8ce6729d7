/*
 * Checks that the servers behind both configured databases can be reached by opening a connection
 * and running SELECT 1 with the provider's own client. The public method tests ISDatabase first
 * and tests ACDatabase only if that succeeds. It returns a success flag with either an empty
 * string or the first failure message. Each provider test turns its expected connection and
 * argument errors into a result, while anything else escapes to the public method, which logs the
 * error and returns a shorter form.
 */
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Npgsql;

using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.DatabaseConfiguration
{
    public class ConnectionTester
    {
        private readonly ILogger<ConnectionTester> _logger;

        public ConnectionTester(ILogger<ConnectionTester> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Virtual, so it can be overridden; an unsupported provider throws NotSupportedException,
        /// which the catch below turns into a false result like any other unexpected error.
        /// </summary>
        public virtual async Task<(bool, string)> TestServerConnectivityAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default)
        {
            try
            {
                switch (configuration.Provider)
                {
                    case DatabaseProvider.SqlServer:
                        (bool ok, string issue) = await TestMSSQLServerConnectivityAsync(configuration.ISDatabase.ConnectionString, cancellationToken);
                        if (!ok)
                        {
                            return (false, issue);
                        }
                        return await TestMSSQLServerConnectivityAsync(configuration.ACDatabase.ConnectionString, cancellationToken);
                    case DatabaseProvider.PostgreSQL:
                        (ok, issue) = await TestPostgreSQLServerConnectivityAsync(configuration.ISDatabase.ConnectionString, cancellationToken);
                        if (!ok)
                        {
                            return (false, issue);
                        }
                        return await TestPostgreSQLServerConnectivityAsync(configuration.ACDatabase.ConnectionString, cancellationToken);
                    case DatabaseProvider.Sqlite:
                        (ok, issue) = await TestSQLiteConnectivityAsync(configuration.ISDatabase.ConnectionString, cancellationToken);
                        if (!ok)
                        {
                            return (false, issue);
                        }
                        return await TestSQLiteConnectivityAsync(configuration.ACDatabase.ConnectionString, cancellationToken);
                    default:
                        throw new NotSupportedException($"Provider {configuration.Provider.GetDisplayName()} is not supported.");
                }
            }
            catch (Exception ex)
            {
                StringBuilder errTxt = new();
                // The builder is reused: the WriteTo text is logged, then the builder is cleared
                // and refilled by WriteToNoCallstack to form the returned message.
                ex.WriteTo(errTxt);

                string logStr = "Detected the following error/warning while testing the database connectivity: " + errTxt.ToString();
                // The null-conditional call lets a null logger skip logging without failing.
                _logger?.LogError(logStr);

                errTxt.Clear();
                ex.WriteToNoCallstack(errTxt);

                return (false, errTxt.ToString());
            }
        }

        /// <summary>
        /// The database name is replaced with master before connecting, so this confirms that the
        /// server and credentials work, not that the configured database exists. A malformed string
        /// surfaces as ArgumentException and is reported the same way as a server error.
        /// </summary>
        private async Task<(bool, string)> TestMSSQLServerConnectivityAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                SqlConnectionStringBuilder builder = new(connectionString);
                string connStringWithMaster = builder.ConnectionString;

                // Attempt to connect using the built connection string
                builder.InitialCatalog = "master";
                connStringWithMaster = builder.ConnectionString;
                using SqlConnection conn = new(connStringWithMaster);

                await conn.OpenAsync(cancellationToken);

                // Execute a simple query to verify connectivity
                await conn.ExecuteScalarAsync<int>("SELECT 1");

                return (true, string.Empty);
            }
            catch (Exception ex) when (ex is ArgumentException or SqlException)
            {
                string errorMessageSimplified = ex.Message;
                // Only the first line of the message is returned, so "Login failed.\nmore text"
                // becomes "Login failed."; a message with no newline, or one that starts with a
                // newline, is returned whole.
                int indexOfStartOfCallstack = ex.Message.IndexOf('\n');
                if(indexOfStartOfCallstack > 0)
                {
                    errorMessageSimplified = ex.Message.Substring(0, indexOfStartOfCallstack);
                }

                return (false, errorMessageSimplified);
            }
        }

        /// <summary>
        /// Works like the SQL Server test, but the target is the postgres database and the full
        /// exception message is returned without trimming.
        /// </summary>
        private async Task<(bool, string)> TestPostgreSQLServerConnectivityAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                NpgsqlConnectionStringBuilder builder = new(connectionString);
                string connStringWithMaster = connectionString;

                builder.Database = "postgres";
                connStringWithMaster = builder.ConnectionString;

                using NpgsqlConnection connection = new NpgsqlConnection(connStringWithMaster);

                // Attempt to connect using the built connection string
                await connection.OpenAsync(cancellationToken);

                // Execute a simple query to verify connectivity
                await connection.ExecuteScalarAsync<int>("SELECT 1");

                return (true, string.Empty);
            }
            catch (ArgumentException ex)
            {

                return (false, ex.Message);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// SQLite has no separate server, so this opens the configured file itself; passing the
        /// string through the builder makes a malformed string fail as ArgumentException before
        /// opening. With no Mode set, Microsoft.Data.Sqlite opens in read-write-create mode, so a
        /// missing file can be created rather than reported.
        /// </summary>
        private async Task<(bool, string)> TestSQLiteConnectivityAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                // Validate the connection string
                SqliteConnectionStringBuilder builder = new(connectionString);

                using SqliteConnection connection = new SqliteConnection(builder.ConnectionString);
                await connection.OpenAsync(cancellationToken);

                // Execute a simple query to verify connectivity
                await connection.ExecuteScalarAsync<int>("SELECT 1");

                return (true, string.Empty);
            }
            catch (ArgumentException ex)
            {
                return (false, ex.Message);
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
