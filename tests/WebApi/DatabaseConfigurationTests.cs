using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using Backend.Tests.DataLayer;
using Npgsql;
using Xunit;

namespace Backend.Tests.WebApi;

/// <summary>The database configuration over HTTP against a web API of its own (with its own grid stand-in): a provider change ends it.</summary>
public class DatabaseConfigurationTests
{
    [Fact]
    public async Task DatabaseConfiguration_ValidateReadAndChangeProvider()
    {
        using var api = new WebApiProgram(privateGrid: true);
        string token = (await api.LoginAsync()).Tokens.GetProperty("access_token").GetString();
        const string path = "api/v1/DatabaseConfiguration/";
        static object Config(string ac, string @is) => new { provider = "PostgreSQL", acDatabase = new { connectionString = ac }, isDatabase = new { connectionString = @is } };

        var good = await api.SendAsync(HttpMethod.Post, path + "validate-configuration", token, Config(api.WebDb, api.IdentityDb));
        Assert.Equal(HttpStatusCode.Accepted, good.StatusCode);
        string wrongPassword = new NpgsqlConnectionStringBuilder(api.WebDb) { Password = "wrong" }.ConnectionString;
        var bad = await api.SendAsync(HttpMethod.Post, path + "validate-configuration", token, Config(wrongPassword, api.IdentityDb));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.False((await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("isConnectionStringValid").GetBoolean());

        // the grid copy of the configuration is the local one once the polling has published it
        WebApiProgram.Poll(() => api.SendAsync(HttpMethod.Get, path + "current-configuration", token).Result.IsSuccessStatusCode, "the configuration in the grid");
        var current = await (await api.SendAsync(HttpMethod.Get, path + "current-configuration", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(api.WebDb, current.GetProperty("acDatabase").GetProperty("connectionString").GetString());
        var status = await (await api.SendAsync(HttpMethod.Get, path + "status", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Configured", status.GetProperty("status").GetString());
        var info = await (await api.SendAsync(HttpMethod.Get, path + "PostgreSQL/info", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(info.GetProperty("requiresServerCredentials").GetBoolean());

        // the change is written to the settings file (password encrypted), then the program exits to be restarted
        string newWebDb = TestPostgres.NewDatabase(), newIdentityDb = TestPostgres.NewDatabase();
        try
        {
            var change = await api.SendAsync(HttpMethod.Post, path + "change-provider", token, Config(newWebDb, newIdentityDb));
            Assert.Equal(HttpStatusCode.Accepted, change.StatusCode);
        }
        catch (HttpRequestException)
        {
            // the exit (from the response's OnCompleted) can close the connection before the sent 202 has left the process
        }
        var written = JsonNode.Parse(File.ReadAllText(Path.Combine(api.ContentRoot, "appsettings.linux.json")))["DatabaseConfiguration"];
        Assert.True(api.Process.WaitForExit(30000));
        Assert.Equal(75, api.Process.ExitCode);
        Assert.Contains(written["State"].GetValue<string>(), new[] { "ChangeInProgress", "Normal" }); // Normal: the polling committed it first
        Assert.Equal(new NpgsqlConnectionStringBuilder(newWebDb) { Password = null }.ConnectionString, written["ACDatabase"]["ConnectionString"].GetValue<string>());

        // started again, the program opens the saved databases: it creates and migrates them, signs in from the new
        // identity database and keeps a new twin in the new database
        try
        {
            api.Start();
            token = (await api.LoginAsync()).Tokens.GetProperty("access_token").GetString();
            var (org, deployment) = api.OnPremDeployment(newWebDb);
            string twins = $"api/v1/Twins/{org}/{deployment}";
            Assert.Equal(HttpStatusCode.Created, (await api.SendAsync(HttpMethod.Post, twins, token, new { digitalTwinName = "Pump" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Get, twins + "/Pump", token)).StatusCode);
            using var connection = new NpgsqlConnection(newWebDb);
            connection.Open();
            Assert.Equal(1L, new NpgsqlCommand("SELECT count(*) FROM \"DigitalTwinMetadata\" WHERE \"DigitalTwinName\" = 'Pump'", connection).ExecuteScalar());
        }
        finally
        {
            foreach (var database in new[] { "ACDatabase", "ISDatabase" })
                File.Delete(Path.Combine(SystemdCredsSecretStore.CredentialStoreDirectory, "aldator-db-key-" + written[database]["ProtectedPassword"]["KeyId"].GetValue<string>()));
        }
    }
}
