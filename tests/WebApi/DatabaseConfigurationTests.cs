using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using Backend.Tests.DataLayer;
using Npgsql;
using Xunit;

namespace Backend.Tests.WebApi;

/// <summary>W7 over HTTP against a web API of its own (with its own grid stand-in): a provider change ends it.</summary>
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
        string newWebDb = TestPostgres.NewDatabase();
        try
        {
            var change = await api.SendAsync(HttpMethod.Post, path + "change-provider", token, Config(newWebDb, api.IdentityDb));
            Assert.Equal(HttpStatusCode.Accepted, change.StatusCode);
        }
        catch (HttpRequestException)
        {
            // the exit (from the response's OnCompleted) can close the connection before the sent 202 has left the process
        }
        var written = JsonNode.Parse(File.ReadAllText(Path.Combine(api.ContentRoot, "appsettings.linux.json")))["DatabaseConfiguration"];
        File.Delete(Path.Combine(SystemdCredsSecretStore.CredentialStoreDirectory, "aldator-db-key-" + written["ACDatabase"]["ProtectedPassword"]["KeyId"].GetValue<string>()));
        Assert.True(api.Process.WaitForExit(30000));
        Assert.Equal(75, api.Process.ExitCode);
        Assert.Contains(written["State"].GetValue<string>(), new[] { "ChangeInProgress", "Normal" }); // Normal: the polling committed it first
        Assert.Equal(new NpgsqlConnectionStringBuilder(newWebDb) { Password = null }.ConnectionString, written["ACDatabase"]["ConnectionString"].GetValue<string>());
    }
}
