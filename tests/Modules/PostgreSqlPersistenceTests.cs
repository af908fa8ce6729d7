using Aldator.Connectors.Common.MessageRecording;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common;
using Aldator.Modules.Common.PersistenceProviderDefinitions;
using Aldator.Modules.Persistence.Postgresql;
using Aldator.Sql.PersistenceProviders.Provider;
using Backend.Tests.DataLayer;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;

namespace Backend.Tests.Modules;

public class PostgreSqlPersistenceTests
{
    public record Pump(string Name, int Rpm);

    /// <summary>Creates an empty database on the test server and returns its connection string.</summary>
    private static async Task<string> CreateDatabaseAsync()
    {
        string connectionString = TestPostgres.NewDatabase();
        await using var admin = new NpgsqlConnection(TestPostgres.ConnectionString());
        await admin.OpenAsync();
        await using var create = new NpgsqlCommand(
            $"CREATE DATABASE \"{new NpgsqlConnectionStringBuilder(connectionString).Database}\"", admin);
        await create.ExecuteNonQueryAsync();
        return connectionString;
    }

    private static PostgreSQLPersistenceProvider<Pump> Provider(string connectionString, bool createTable) =>
        new("Pumps", new PostgreSQLPersistenceProviderDefinition { ConnectionString = connectionString, CreateTableIfMissing = createTable },
            DefaultModuleSerialization.Deserialize<Pump>, DefaultModuleSerialization.Serialize, NullLogger.Instance);

    [Fact]
    public async Task ModuleStateProvider_CreatesItsTableThenSavesLoadsAndDeletes()
    {
        var provider = Provider(await CreateDatabaseAsync(), createTable: true);

        await provider.InitializeAsync();
        await provider.InitializeAsync();
        await provider.SaveAsync("p1", new Pump("north", 1200));
        await provider.SaveAsync("p1", new Pump("north", 1500));

        Assert.Equal(new Pump("north", 1500), await provider.LoadAsync("p1"));
        Assert.Null(await provider.LoadAsync("p2"));
        await provider.DeleteAsync("p1");
        Assert.Null(await provider.LoadAsync("p1"));
    }

    [Fact]
    public async Task ModuleStateProvider_InitializeRefusesMissingTablesAndOtherSchemaVersions()
    {
        string connectionString = await CreateDatabaseAsync();

        var missing = await Assert.ThrowsAsync<PostgresException>(() => Provider(connectionString, createTable: false).InitializeAsync());
        Assert.Equal("42P01", missing.SqlState);

        await Provider(connectionString, createTable: true).InitializeAsync();
        await using (var conn = new NpgsqlConnection(connectionString))
        {
            await conn.OpenAsync();
            await new NpgsqlCommand("UPDATE \"AldatorModuleSchemaInfo\" SET \"SchemaVersion\" = 2", conn).ExecuteNonQueryAsync();
        }
        var ex = await Assert.ThrowsAsync<AldatorModuleException>(() => Provider(connectionString, createTable: true).InitializeAsync());
        Assert.Contains("schema version 2", ex.Message);
    }

    [Fact]
    public async Task MessageRecordingProvider_StoresARecordingAndReadsItsEntriesBack()
    {
        IMessagePersistenceProvider provider = new MessagePostgreSQLPersistenceProvider(
            new PostgreSQLPersistenceProviderDefinition { ConnectionString = await CreateDatabaseAsync() }, NullLogger.Instance);
        var start = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

        Assert.True(provider.IsActive);
        await provider.CreateTablesIfMissingAsync();
        await provider.SaveMessageRecordingMetadataAsync(new MessageRecordingMetadata { Id = "rec1", Name = "Run", StartTime = start, MaxRecordingSize = 10 });
        int pk = await provider.GetMessageRecordingPrimaryKeyAsync("rec1");
        await provider.SaveMessageRecordingEntriesAsync("rec1", pk, "3",
        [
            new MessageRecordingEntry { Id = "t1", Model = "Pump", Timestamp = start.AddSeconds(2), Message = "{\"rpm\":2}" },
            new MessageRecordingEntry { Id = "t1", Model = "Pump", Timestamp = start.AddSeconds(1), Message = "{\"rpm\":1}" },
            new MessageRecordingEntry { Id = "v1", Model = "Valve", Timestamp = start.AddSeconds(1), Message = "{}" },
        ]);

        var pumpEntries = (await provider.GetModelMessageRecordingEntriesAsync("rec1", "Pump", DateTimeOffset.MinValue, start.AddSeconds(1))).ToList();
        var all = (await provider.GetMessageRecordingEntriesAsync("rec1", DateTimeOffset.MinValue, DateTimeOffset.MaxValue)).ToList();
        var metadata = await provider.GetMessageRecordingMetadataAsync("rec1");

        Assert.Equal("{\"rpm\":1}", Assert.Single(pumpEntries).Message);
        Assert.Equal(3, pumpEntries[0].Partition);
        Assert.Equal(3, all.Count);
        Assert.Equal(start.AddSeconds(1), all[0].Timestamp);
        Assert.Equal(("Run", start, MessageRecordingStatus.Completed | MessageRecordingStatus.PayloadDataAvailable, 10),
            (metadata.Name, metadata.StartTime, metadata.Status, metadata.MaxRecordingSize));

        await provider.DeleteMessageRecordingAsync("rec1");
        Assert.False(await provider.DoesMessageRecordingExist("rec1"));
        Assert.Empty(await provider.GetMessageRecordingEntriesAsync("rec1", DateTimeOffset.MinValue, DateTimeOffset.MaxValue));

        // no such recording: -1 once the back-off has reached its maximum delay, in seconds
        var timer = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(-1, await provider.GetMessageRecordingPrimaryKeyAsync("rec1"));
        Assert.InRange(timer.Elapsed.TotalSeconds, 1, 10);
    }
}
