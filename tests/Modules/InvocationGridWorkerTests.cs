using System.Diagnostics;
using System.Text;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Connectors.Common;
using Aldator.InvocationGrid.Hosting;
using Aldator.Modules.AzureIoTConnector.Client;
using Aldator.Modules.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Backend.Tests.Modules;

/// <summary>
/// Invocation-grid workers started by the grid stand-in's launcher: the example worker on Aldator.InvocationGrid.Hosting (tests/ExampleIgWorker)
/// and, through the IoT connector client, the stand-in for the IoT Hub connector's worker (stubs/AzureIoTConnectorIgWorker).
/// </summary>
public class InvocationGridWorkerTests
{
    private static GridConnection Connect() => GridConnection.Connect("bootstrapGateways=~");

    /// <summary>The build output of a worker project, in the configuration the tests were built in.</summary>
    private static string BuildOutput(string projectDir)
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = testBin;
        while (!File.Exists(Path.Combine(root.FullName, "Backend.slnx")))
            root = root.Parent;
        return Path.Combine(root.FullName, projectDir, "bin", testBin.Parent.Name, testBin.Name);
    }

    private static T Poll<T>(Func<T> read) where T : class
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            if (read() is T value)
                return value;
        }
        return null;
    }

    [Fact]
    public void ExampleWorker_IsConfiguredSignaledAndShutDownThroughTheGrid()
    {
        var conn = Connect();
        InvocationGridManager.StartLocalDevIG(conn, "ExampleIG", "ExampleIgWorker.dll", null,
            BuildOutput("tests/ExampleIgWorker"), Encoding.UTF8.GetBytes("hello"));
        var cache = new CacheBuilder<string, byte[]>("ExampleIG", conn).Build();

        Assert.Equal("hello", Encoding.UTF8.GetString(cache.Read("configured").Value));
        using var worker = Process.GetProcessById(BitConverter.ToInt32(cache.Read("pid").Value));
        InvocationGridManager.SignalAllInvocationGrids(conn);
        Assert.Equal("ExampleIG", Encoding.UTF8.GetString(Poll(() => cache.Read("signaled") is { Result: ServerResult.Retrieved } read ? read.Value : null)));
        Assert.True(InvocationGridManager.StopIG(conn, "ExampleIG"));
        Assert.True(worker.WaitForExit(20_000));
    }

    [Theory]
    [InlineData(null, "7", "The SYDAVAN_IG_ID environment variable was not found.")]
    [InlineData("abc", "7", "Invalid Invocation Grid ID 'abc' was assigned to the SYDAVAN_IG_ID environment variable.")]
    [InlineData("5", null, "The SYDAVAN_SERVER_PORT environment variable was not found.")]
    [InlineData("5", "-1", "Invalid server port '-1' was supplied to the SYDAVAN_SERVER_PORT environment variable.")]
    public void InvocationGridService_RefusesAMissingOrBadGridIdOrServerPort(string igId, string serverPort, string message)
    {
        Environment.SetEnvironmentVariable("SYDAVAN_IG_ID", igId);
        Environment.SetEnvironmentVariable("SYDAVAN_SERVER_PORT", serverPort);

        var ex = Assert.Throws<ArgumentException>(() => new InvocationGridService(NullLogger<InvocationGridService>.Instance,
            NullLoggerFactory.Instance, null, null, new ConfigurationBuilder().Build()));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void EventListenerManager_StartsEnablesDisablesAndStopsTheConnectorWorker()
    {
        var conn = Connect();
        string workerDir = Path.Combine(Environment.GetEnvironmentVariable("GRID_IG_ROOT"), "Aldator.Modules.AzureIoTConnector");
        if (!Directory.Exists(workerDir))
            Directory.CreateSymbolicLink(workerDir, BuildOutput("stubs/AzureIoTConnectorIgWorker"));
        var metadata = new CacheBuilder<string, ConnectorMetadata>(ConnectorConstants.ConnectorMetadataNamespace, conn)
            .SetSerialization(CamelCaseJsonSerialization.Serialize<ConnectorMetadata>, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
            .Build();
        ConnectorState State() => metadata.Read("AzureIoTHubConnector").Value.ConnectorState;

        EventListenerManager.StartAzureIoTHubConnector("Plant A", "hub", "Endpoint=sb://localhost/", "sb://localhost/",
            "UseDevelopmentStorage=true", "$Default", 5, conn, InitialConnectorState.Disabled);
        Assert.Equal(ConnectorState.Disabled, State());
        Assert.Contains(InvocationGridManager.GetInvocationGrids(conn), ig => ig.Name == "__PlantA_AzureIoTHubConnector_IG");

        EventListenerManager.EnableAzureIoTHubConnector(conn, "Plant A");
        Assert.Equal(ConnectorState.Enabled, State());
        EventListenerManager.DisableAzureIoTHubConnector("Plant A", conn);
        Assert.Equal(ConnectorState.Disabled, State());

        EventListenerManager.StopAzureIoTHubConnector("Plant A", conn);
        Assert.DoesNotContain(InvocationGridManager.GetInvocationGrids(conn), ig => ig.Name == "__PlantA_AzureIoTHubConnector_IG");
        Assert.Equal(ServerResult.NotFound, metadata.Read("AzureIoTHubConnector").Result);
        var ex = Assert.Throws<Exception>(() => EventListenerManager.EnableAzureIoTHubConnector(conn, "Plant A"));
        Assert.StartsWith("Exception occurred while enabling 'PlantA' Azure IoT Connector", ex.Message);
    }
}
