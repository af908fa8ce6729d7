using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Backend.Tests.WebApi;

/// <summary>The background services of a web API of its own, with a grid stand-in of its own that the test stops.</summary>
public class BackgroundServiceTests
{
    [Fact]
    public async Task StoreChecker_TokenCleanup_AndConfigurationPolling()
    {
        using var api = new WebApiProgram(privateGrid: true);
        var (tokens, cookie) = await api.LoginAsync();
        string token = tokens.GetProperty("access_token").GetString();
        Task<HttpResponseMessage> Status() => api.SendAsync(HttpMethod.Get, "api/v1/DatabaseConfiguration/status", token);

        // the polling takes the local database configuration (PostgreSQL) in place of the default
        WebApiProgram.Poll(() => Status().Result.Content.ReadFromJsonAsync<JsonElement>().Result.GetProperty("provider").GetString() == "PostgreSQL", "the configuration polling");

        // a revoked refresh token is purged by the cleanup
        long RefreshTokens()
        {
            using var connection = new NpgsqlConnection(api.IdentityDb);
            connection.Open();
            return (long)new NpgsqlCommand("""SELECT COUNT(*) FROM "RefreshTokens" """, connection).ExecuteScalar();
        }
        Assert.Equal(1, RefreshTokens());
        var revoke = new HttpRequestMessage(HttpMethod.Post, "auth/revoke")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = tokens.GetProperty("refresh_token").GetString() })
        };
        revoke.Headers.Add("Cookie", cookie);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.SendAsync(revoke)).StatusCode);
        WebApiProgram.Poll(() => RefreshTokens() == 0, "the refresh token cleanup");

        // the store checker: ready while the grid stand-in runs, 503 once it is down
        Assert.Equal(HttpStatusCode.OK, (await Status()).StatusCode);
        api.StopGrid();
        WebApiProgram.Poll(() => Status().Result.StatusCode == HttpStatusCode.ServiceUnavailable, "the store checker to see the grid down", 60);
    }
}
