using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Backend.Tests.Messaging;

/// <summary>
/// One run of the messaging API as its README starts it: its build, from its folder (appsettings.json and
/// the messaging.pfx the README step makes), on free 127.0.0.1 ports, with <paramref name="settings"/> given as
/// command-line settings. The grid is the stand-in SYDAVAN_HOME names. Requests go to the HTTP endpoint and follow
/// the program's redirect to HTTPS, where only the certificate from the file is accepted.
/// </summary>
sealed class MessagingRun : IDisposable
{
    private static readonly string Build = AppContext.BaseDirectory.Replace("/tests/bin/", "/Aldator.Modules.WebService.Messaging.Api/bin/");
    private static readonly string Folder = Path.GetFullPath(Path.Combine(Build, "../../.."));
    private readonly List<string> _log = new();
    private readonly Process _process;

    public HttpClient Http { get; }

    public MessagingRun(params string[] settings)
    {
        string certPath = Path.Combine(Folder, "messaging.pfx");
        if (!File.Exists(certPath))
            throw new InvalidOperationException($"No {certPath}: the README step (bash .ci/run does it) makes it.");
        string thumbprint = X509CertificateLoader.LoadPkcs12FromFile(certPath, null).Thumbprint;
        int httpPort = FreePort(), httpsPort = FreePort();

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Build, "Aldator.Modules.WebService.Messaging.Api.dll"));
        foreach (string setting in settings.Append($"--Kestrel:Endpoints:Http:Url=http://127.0.0.1:{httpPort}").Append($"--Kestrel:Endpoints:Https:Url=https://127.0.0.1:{httpsPort}"))
            start.ArgumentList.Add(setting);
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.Add(e.Data); };
        _process.BeginOutputReadLine();

        Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert.Thumbprint == thumbprint })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{httpPort}/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
        if (!SpinWait.SpinUntil(() => { lock (_log) return _log.Any(l => l != null && l.Contains("Application started")); }, TimeSpan.FromSeconds(30)))
        {
            lock (_log) throw new System.TimeoutException("The messaging API did not start:\n" + string.Join("\n", _log));
        }
    }

    public Task<HttpResponseMessage> Post(string path, string body) =>
        Http.PostAsync(path, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Http.Dispose();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
