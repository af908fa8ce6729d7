// Stand-in for the Azure IoT Hub connector's invocation-grid worker, which the first commit lacks (the real one
// reads Azure IoT Hub / Event Hubs). The connector client's EventListenerManager starts it as a preinstalled IG and signals it
// through InvokeOnce; this worker answers each signal with a success result and keeps the connector's state
// object in step with Enable / Disable. It runs on Aldator.InvocationGrid.Hosting like any IG worker.
using System.Text;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Client.MethodInvocation;
using Aldator.Connectors.Common;
using Aldator.InvocationGrid.Hosting;
using Aldator.Modules.AzureIoTConnector.Client;
using Aldator.Modules.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton<IInvocationGridStartup, Startup>();
builder.Services.AddHostedService<InvocationGridService>();
builder.Build().Run();

class Startup : IInvocationGridStartup
{
    public void Configure(GridConnection gridConnection, ILogger logger, byte[] startupParam, string igName) =>
        ServiceEvents.SetInvokeOnceHandler(igName.ToInvocationGridId(), EventListenerManager.ConnectorStateChangedOperationId,
            new StateChangedHandler(gridConnection, logger));
}

class StateChangedHandler(GridConnection conn, ILogger logger) : InvokeOnceHandler(conn, logger)
{
    public override byte[] Evaluate(byte[] paramBytes)
    {
        var param = CamelCaseJsonSerialization.Deserialize<AzureIoTConnectorParameter>(new MemoryStream(paramBytes));
        if (param.CommandId is AzureIoTConnectorCommand.Enable or AzureIoTConnectorCommand.Disable)
        {
            var cache = new CacheBuilder<string, ConnectorMetadata>(ConnectorConstants.ConnectorMetadataNamespace, conn)
                .SetSerialization(CamelCaseJsonSerialization.Serialize<ConnectorMetadata>, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
                .Build();
            string key = Helper.CreateConnectorStateObjectKey(ConnectionType.AzureIoTHub.ToString());
            ConnectorMetadata metadata = cache.Read(key).Value;
            ConnectorMetadata.ModifyConnectorState(param.CommandId == AzureIoTConnectorCommand.Enable
                ? ConnectorControlCommand.Enable : ConnectorControlCommand.Disable, metadata);
            cache.Update(key, metadata);
        }
        var results = new List<InvokeOnceEvalHostResult> { new(true, param.CommandId.ToString(), conn.LocalHostIp.ToString(), DateTimeOffset.UtcNow) };
        return Encoding.UTF8.GetBytes(CamelCaseJsonSerialization.Serialize(results));
    }

    public override byte[] Merge(byte[] result1Bytes, byte[] result2bytes) =>
        Encoding.UTF8.GetBytes(CamelCaseJsonSerialization.Serialize(
            CamelCaseJsonSerialization.Deserialize<List<InvokeOnceEvalHostResult>>(Encoding.UTF8.GetString(result1Bytes))
                .Concat(CamelCaseJsonSerialization.Deserialize<List<InvokeOnceEvalHostResult>>(Encoding.UTF8.GetString(result2bytes))).ToList()));
}
