using System.Text.Json.Nodes;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Aldator.Modules.WebService.ServiceLayer.Database;
using Xunit;

namespace Backend.Tests.DataLayer;

public class DatabaseConfigurationStoreTests
{
    [Fact]
    public async Task SavedSectionReadsBackAndTheRestOfTheSettingsFileStays()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "appsettings.linux.json");
        try
        {
            // The file the host already has: comments, trailing commas and other sections.
            File.WriteAllText(path, "{ // settings\n \"Logging\": { \"LogLevel\": { \"Default\": \"Warning\" } },\n \"DatabaseConfiguration\": { \"Provider\": \"Sqlite\" }, }");
            var store = new DatabaseConfigurationStore(path);

            await store.SaveAsync(new ActiveCachingDBConfig
            {
                Provider = DatabaseProvider.PostgreSQL,
                ACDatabase = new DatabaseConnectionSettings { ConnectionString = "Host=127.0.0.1;Database=ac" },
                ISDatabase = new DatabaseConnectionSettings { ConnectionString = "Host=127.0.0.1;Database=is" },
                Stamp = "stamp-1",
                State = DatabaseConfigurationStatus.ChangeInProgress,
            }, CancellationToken.None);

            var read = await store.ReadAsync(CancellationToken.None);
            Assert.Equal((DatabaseProvider.PostgreSQL, "Host=127.0.0.1;Database=is", "stamp-1", DatabaseConfigurationStatus.ChangeInProgress),
                (read.Provider, read.ISDatabase.ConnectionString, read.Stamp, read.State));

            var root = JsonNode.Parse(File.ReadAllText(path))!;
            Assert.Equal("Warning", (string)root["Logging"]!["LogLevel"]!["Default"]!);
            Assert.Equal("PostgreSQL", (string)root["DatabaseConfiguration"]!["Provider"]!);
            Assert.Single(Directory.GetFiles(dir));

            // A settings file without the section is an error, not an empty configuration.
            File.WriteAllText(path, "{ \"Logging\": {} }");
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.ReadAsync(CancellationToken.None));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
