using System.Net;
using System.Net.Sockets;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;

namespace Backend.Tests.DataLayer;

public class DatabaseConnectionTests
{
    private static ActiveCachingDBConfig Config(DatabaseProvider provider, string connectionString) => new()
    {
        Provider = provider,
        ACDatabase = new DatabaseConnectionSettings { ConnectionString = connectionString },
        ISDatabase = new DatabaseConnectionSettings { ConnectionString = connectionString }
    };

    private static DatabaseConnectionService Service() => new(new ConnectionStringValidator(),
        new ConnectionTester(NullLogger<ConnectionTester>.Instance),
        new DatabaseConnectionStringResolver(new DatabaseEncryptionKeyProvider()));

    [Fact]
    public async Task ValidatesAndTestsPostgreSqlAndSqliteConnectionStrings()
    {
        string pg = TestPostgres.ConnectionString();
        string sqlitePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        string sqlite = $"Data Source={sqlitePath}";
        try
        {
            Assert.True(new ConnectionStringValidator().ValidateConnectionString(DatabaseProvider.PostgreSQL, pg).IsValid);
            Assert.True(new ConnectionStringValidator().ValidateConnectionString(DatabaseProvider.Sqlite, sqlite).IsValid);

            var pgResult = await Service().ValidateAndTestConnectionAsync(Config(DatabaseProvider.PostgreSQL, pg));
            var sqliteResult = await Service().ValidateAndTestConnectionAsync(Config(DatabaseProvider.Sqlite, sqlite));

            Assert.True(pgResult.Success, pgResult.Message);
            Assert.Equal("Successfully connected to the 'PostgreSQL' database server.", pgResult.Message);
            Assert.True(sqliteResult.Success, sqliteResult.Message);
            Assert.Equal("Successfully connected to the 'SQLite' database server.", sqliteResult.Message);
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(sqlitePath);
        }
    }

    [Theory]
    [InlineData(DatabaseProvider.PostgreSQL, "Host=h;Database=d;Username=u;Password=p;Provider=x", "unsupported keyword 'Provider'")]
    [InlineData(DatabaseProvider.PostgreSQL, "Server=h;Database=d;Username=u;Password=p", "provider 'PostgreSQL': Server")]
    [InlineData(DatabaseProvider.PostgreSQL, "Host=h;Database=d;Username=u", "Missing required parameter: Password.")]
    [InlineData(DatabaseProvider.PostgreSQL, "Host=h;Port=70000;Database=d;Username=u;Password=p", "Invalid port number: 70000")]
    [InlineData(DatabaseProvider.Sqlite, "Data Source=a.db;Mode=Read Only", "Invalid Mode: Read Only")]
    [InlineData(DatabaseProvider.Sqlite, "abc;def", "contains no valid parameters")]
    public void Validator_RefusesBadConnectionStrings(DatabaseProvider provider, string connectionString, string message)
    {
        var result = new ConnectionStringValidator().ValidateConnectionString(provider, connectionString);

        Assert.False(result.IsValid);
        Assert.Contains(message, result.Message);
    }

    [Fact]
    public async Task Tester_RefusesUnreachableServersAndReportsMissingDatabases()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string wrongPassword = new NpgsqlConnectionStringBuilder(TestPostgres.ConnectionString()) { Password = "wrong" }.ConnectionString;
        string closed = new NpgsqlConnectionStringBuilder(TestPostgres.ConnectionString()) { Port = closedPort }.ConnectionString;

        var badPassword = await Service().ValidateAndTestConnectionAsync(Config(DatabaseProvider.PostgreSQL, wrongPassword));
        var noServer = await Service().ValidateAndTestConnectionAsync(Config(DatabaseProvider.PostgreSQL, closed));
        var noFolder = await Service().ValidateAndTestConnectionAsync(Config(DatabaseProvider.Sqlite, "Data Source=/nonexistent-folder/a.db"));
        var missing = await Service().ValidateAndTestConnectionAsync(Config(DatabaseProvider.PostgreSQL, TestPostgres.NewDatabase()));

        Assert.Contains("password authentication failed", badPassword.Message);
        Assert.All(new[] { badPassword, noServer, noFolder }, r => Assert.False(r.IsConnectionStringValid || r.Success));
        Assert.StartsWith("Cannot connect to the 'SQLite' database server.", noFolder.Message);
        Assert.True(missing.Success);
        Assert.Contains("databases do not exist yet", missing.Message);
    }
}
