using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Aldator.Client;
using AzureMetadata;
using GridServer;

namespace Backend.Tests.Watchdog;

/// <summary>
/// One run of the watchdog program as `AzureWatchdogService debug`, from a copy of its build with its own
/// AzureWatchdogService.dll.config, beside the metadata and management REST stand-ins on free 127.0.0.1 ports.
/// The maintenance lock goes to the grid stand-in that SYDAVAN_HOME names.
/// </summary>
sealed class WatchdogRun : IDisposable
{
    public const string VmName = "watchdog-test-vm";

    private readonly string _dir = Directory.CreateTempSubdirectory("watchdog").FullName;
    private readonly List<string> _log = new();
    private readonly Process _process;

    public MetadataServer Metadata { get; }
    public MgtRest MgtRest { get; }
    public int HealthPort { get; } = FreePort();
    public int MgtRestPort { get; } = FreePort();
    public HttpClient Http { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public WatchdogRun()
    {
        int metadataPort = FreePort();
        Metadata = MetadataServer.Start(metadataPort, VmName);
        MgtRest = MgtRest.Start(MgtRestPort);
        Http.DefaultRequestHeaders.Add("Metadata", "true");

        string build = AppContext.BaseDirectory.Replace("/tests/bin/", "/AzureWatchdogService/bin/");
        foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(_dir, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(_dir, "AzureWatchdogService.dll.config"), $"""
            <configuration><appSettings>
              <add key="mgtRestPort" value="{MgtRestPort}" />
              <add key="minNotificationTimeForLeave" value="00:05:00" />
              <add key="healthCheckPort" value="{HealthPort}" />
              <add key="pollingIntervalSecs" value="1" />
              <add key="metadataServiceAddress" value="127.0.0.1:{metadataPort}" />
              <add key="serilog:minimum-level" value="Verbose" />
            </appSettings></configuration>
            """);

        _process = Process.Start(new ProcessStartInfo(Path.Combine(_dir, "AzureWatchdogService"), "debug")
        {
            WorkingDirectory = _dir,
            RedirectStandardInput = true, // kept open: the program stops at ENTER or at the end of its input
            RedirectStandardOutput = true
        });
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.Add(e.Data); };
        _process.BeginOutputReadLine();
        WaitFor("Connected to local AldaTor Management REST service.");
    }

    /// <summary>The cache the watchdog keeps its maintenance lock in.</summary>
    public static Cache<string, string> LockCache { get; } = new CacheBuilder<string, string>("sydavan_azure_watchdog",
        GridConnection.Connect("bootstrapGateways=127.0.0.1;gatewayMode=private")).Build();

    public static string LockHolder => LockCache.Read("maint_lock_obj").Value;

    /// <summary>A scheduled event for this VM (or <paramref name="vm"/>), due <paramref name="notBefore"/> from now.</summary>
    public static JsonObject Event(string id, string type, TimeSpan notBefore, string status = "Scheduled", string vm = VmName) => new()
    {
        ["EventId"] = id, ["EventType"] = type, ["EventStatus"] = status, ["ResourceType"] = "VirtualMachine",
        ["Resources"] = new JsonArray(vm), ["NotBefore"] = DateTime.UtcNow.Add(notBefore).ToString("o"),
        ["Description"] = "test", ["EventSource"] = "Platform"
    };

    public void SetEvents(params JsonObject[] events) => Metadata.SetEvents(new JsonArray(events));

    public bool Approved(string eventId, int seconds = 10) =>
        SpinWait.SpinUntil(() => Metadata.Approved.Contains(eventId), TimeSpan.FromSeconds(seconds));

    public async Task<string> HostStatus(string ip) =>
        JsonNode.Parse(await Http.GetStringAsync($"{MgtRestUrl}/api/v1/hosts/{ip}"))["Status"].ToString();

    public Task HostCommand(string ip, string command) => Http.PostAsync($"{MgtRestUrl}/api/v1/hosts/{ip}/commands", new StringContent(command));

    private string MgtRestUrl => $"http://127.0.0.1:{MgtRestPort}";

    public bool Logged(string text)
    {
        lock (_log) return _log.Any(l => l != null && l.Contains(text));
    }

    /// <summary>Waits until the watchdog logs a line holding <paramref name="text"/>.</summary>
    public void WaitFor(string text, int seconds = 20)
    {
        if (!SpinWait.SpinUntil(() => Logged(text), TimeSpan.FromSeconds(seconds)))
        {
            lock (_log) throw new System.TimeoutException($"No \"{text}\" in the watchdog's log:\n" + string.Join("\n", _log));
        }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Metadata.Dispose();
        MgtRest.Dispose();
        Http.Dispose();
        Directory.Delete(_dir, true);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
