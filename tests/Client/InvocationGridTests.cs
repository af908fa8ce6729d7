using System.Diagnostics;
using System.Text;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Xunit;

namespace Backend.Tests.Client;

/// <summary>
/// Invocation grids started, listed, attached and stopped through the grid stand-in, with the
/// example worker tests/ExampleIgWorker (which writes its startup parameter to the cache named after its grid).
/// </summary>
public class InvocationGridTests
{
    private static string WorkerBuild()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = testBin;
        while (!File.Exists(Path.Combine(root.FullName, "Backend.slnx")))
            root = root.Parent;
        return Path.Combine(root.FullName, "tests/ExampleIgWorker/bin", testBin.Parent.Name, testBin.Name);
    }

    private static string Configured(GridConnection conn, string igName) =>
        Encoding.UTF8.GetString(new CacheBuilder<string, byte[]>(igName, conn).Build().Read("configured").Value);

    [Fact]
    public void PreinstalledGrid_IsStartedListedAndStopped()
    {
        var conn = GridClientTests.Connect();
        var installed = Path.Combine(Environment.GetEnvironmentVariable("GRID_IG_ROOT"), "ClientIgWorker");
        if (!Directory.Exists(installed))
            Directory.CreateSymbolicLink(installed, WorkerBuild());

        InvocationGridManager.StartPreinstalledIG(conn, "ClientPreinstalledIG", "ExampleIgWorker.dll", null, "ClientIgWorker",
            Encoding.UTF8.GetBytes("preinstalled"));

        Assert.Equal("preinstalled", Configured(conn, "ClientPreinstalledIG"));
        var ig = Assert.Single(InvocationGridManager.GetInvocationGrids(conn), g => g.Name == "ClientPreinstalledIG");
        Assert.Equal(IgDeploymentType.Preinstalled, ig.IgDeploymentType);
        Assert.True(InvocationGridManager.StopIG(conn, "ClientPreinstalledIG"));
        Assert.DoesNotContain(InvocationGridManager.GetInvocationGrids(conn), g => g.Name == "ClientPreinstalledIG");
        Assert.False(InvocationGridManager.StopIG(conn, "ClientPreinstalledIG"));
    }

    [Fact]
    public async Task AttachToRunningWorker_WaitsForTheWorkersReadiness()
    {
        var conn = GridClientTests.Connect();
        var attach = Task.Run(() => InvocationGridManager.AttachToRunningWorker(conn, "ClientAttachedIG", 9000,
            Encoding.UTF8.GetBytes("attached")));
        while (!attach.IsCompleted && !InvocationGridManager.GetInvocationGrids(conn).Any(g => g.Name == "ClientAttachedIG"))
            await Task.Delay(100);

        // The worker a developer would start by hand: it finds its grid through the two variables.
        var start = new ProcessStartInfo("dotnet", Path.Combine(WorkerBuild(), "ExampleIgWorker.dll"));
        start.Environment["SYDAVAN_IG_ID"] = "ClientAttachedIG".ToInvocationGridId().ToString();
        start.Environment["SYDAVAN_SERVER_PORT"] = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SYDAVAN_HOME"), "sydavan_params.txt")).Split()[1];
        using var worker = Process.Start(start);

        await attach.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal("attached", Configured(conn, "ClientAttachedIG"));
        Assert.True(InvocationGridManager.StopIG(conn, "ClientAttachedIG"));
        Assert.True(worker.WaitForExit(20_000));
    }
}
