using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Backend.Tests.DataLayer;
using Npgsql;
using Xunit;

namespace Backend.Tests.WebApi;

/// <summary>
/// One run of the web API from its build, as `dotnet Aldator.Modules.WebService.Api.dll --urls http://127.0.0.1:P
/// --contentRoot DIR`: DIR holds a copy of its appsettings.json, a token signing certificate made here and the database
/// configuration file; its two databases are new ones on the PostgreSQL of .ci/run. The grid is the stand-in that
/// SYDAVAN_HOME names, or (privateGrid) a stand-in of its own that <see cref="StopGrid"/> can stop.
/// </summary>
public sealed class WebApiProgram : IDisposable
{
    public const string Admin = "admin@localhost.net", AdminPassword = "Test!Pass1";

    private readonly string _dir = Directory.CreateTempSubdirectory("webapi").FullName;
    private readonly List<string> _log = new();
    private readonly string _build = AppContext.BaseDirectory.Replace("/tests/bin/", "/Aldator.Modules.WebService.Api/bin/"), _sydavanHome;
    private readonly Process _grid;
    private Process _process;

    public int Port { get; } = FreePort();
    public string Issuer => $"http://127.0.0.1:{Port}/auth";
    public string WebDb { get; } = TestPostgres.ConnectionString("w_" + Guid.NewGuid().ToString("N"));
    public string IdentityDb { get; } = TestPostgres.ConnectionString("wi_" + Guid.NewGuid().ToString("N"));
    public string ContentRoot => _dir;
    /// <summary>The key of the token signing certificate, to sign tokens of the test's own.</summary>
    public RSA SigningKey { get; } = RSA.Create(2048);
    public HttpClient Http { get; }

    public WebApiProgram() : this(false) { }

    internal WebApiProgram(bool privateGrid)
    {
        File.Copy(Path.Combine(_build, "appsettings.json"), Path.Combine(_dir, "appsettings.json"));
        var request = new CertificateRequest("CN=test token signing", SigningKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
        {
            File.WriteAllBytes(Path.Combine(_dir, "signing.pfx"), cert.Export(X509ContentType.Pfx));
        }
        File.WriteAllText(Path.Combine(_dir, "appsettings.linux.json"), JsonSerializer.Serialize(new
        {
            DatabaseConfiguration = new { Provider = "PostgreSQL", ACDatabase = new { ConnectionString = WebDb }, ISDatabase = new { ConnectionString = IdentityDb } }
        }));

        _sydavanHome = Environment.GetEnvironmentVariable("SYDAVAN_HOME");
        if (privateGrid)
        {
            _sydavanHome = Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName;
            string gridServer = AppContext.BaseDirectory.Replace("/tests/bin/", "/stubs/GridServer/bin/") + "GridServer.dll";
            _grid = Process.Start(new ProcessStartInfo("dotnet", $"{gridServer} {FreePort()}")
            {
                Environment = { ["SYDAVAN_HOME"] = _sydavanHome },
                RedirectStandardOutput = true
            });
            Poll(() => File.Exists(Path.Combine(_sydavanHome, "sydavan_params.txt")), "the grid stand-in to start");
        }

        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{Port}/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
        Start();
    }

    /// <summary>Starts the program (again, after it has ended: as start.sh does on its restart request).</summary>
    public void Start()
    {
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(_build, "Aldator.Modules.WebService.Api.dll")} --urls http://127.0.0.1:{Port} --contentRoot {_dir}")
        {
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["SYDAVAN_HOME"] = _sydavanHome,
                ["Security__Authentication__ValidIssuer"] = Issuer,
                ["Security__Authentication__AdminPassword"] = AdminPassword,
                ["DatabaseConfigurationPolling__InitialDelaySeconds"] = "1",
                ["DatabaseConfigurationPolling__PollingIntervalSeconds"] = "1",
                ["RefreshTokenCleanupOptions__Interval"] = "00:00:01",
                ["RefreshTokenCleanupOptions__KeepRevokedFor"] = "00:00:01",
                ["RefreshTokenCleanupOptions__EnableJitter"] = "false"
            }
        };
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Poll(() => _process.HasExited || Http.GetAsync("/").Result.IsSuccessStatusCode, "the web API to start");
        Assert.False(_process.HasExited, Log);
    }

    public string Log { get { lock (_log) return string.Join('\n', _log); } }

    public Process Process => _process;

    /// <summary>Signs in with the password (POST auth/loginpwd): the tokens and the session cookie.</summary>
    public async Task<(JsonElement Tokens, string Cookie)> LoginAsync(string password = AdminPassword)
    {
        var response = await Http.PostAsJsonAsync("auth/loginpwd", new { username = Admin, password });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>(), response.Headers.GetValues("Set-Cookie").First().Split(';')[0]);
    }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string token, object body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(request);
    }

    /// <summary>The external IDs of the organization and deployment the on-prem start made (in WebDb, or the database given).</summary>
    public (string Org, string Deployment) OnPremDeployment(string webDb = null)
    {
        using var connection = new NpgsqlConnection(webDb ?? WebDb);
        connection.Open();
        using var command = new NpgsqlCommand("""
            SELECT o."ExternalId", d."ExternalId" FROM "Deployments" d JOIN "Organizations" o ON o."OrganizationId" = d."OrganizationId"
            """, connection);
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        return (reader.GetString(0), reader.GetString(1));
    }

    public void StopGrid()
    {
        _grid.Kill(true);
        _grid.WaitForExit();
    }

    public static void Poll(Func<bool> done, string what, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (done())
                    return;
            }
            catch (Exception) when (DateTime.UtcNow < until)
            {
            }
            if (DateTime.UtcNow > until)
                throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(250);
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill(true);
        _process.WaitForExit();
        _grid?.Kill(true);
        Http.Dispose();
        Directory.Delete(_dir, true);
    }
}
