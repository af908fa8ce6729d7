/*
 * Runs an Azure IoT Hub connector inside an invocation grid (IG) and changes its state from the
 * client side. Starting writes the connector's state into a shared metadata cache, launches a
 * preinstalled IG worker with the serialized configuration, and then sends a Start command.
 * Stopping shuts the IG down if it exists and removes the cache entry, while Enable and Disable
 * only send a command. Every command goes through SignalIgOfStateChange, which turns any failed
 * invoke into an exception. The logger is a shared static field that is replaced whenever a
 * factory is passed, so later calls without a factory reuse the last logger.
 */
using Aldator.Connectors.Common;
using Aldator.Modules.Common;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using System.Text;
using System.Text.Json;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aldator.Modules.AzureIoTConnector.Client;

/// <summary>
/// Methods to manage the device client that executes within a hosting IG.
/// </summary>
public static class EventListenerManager
{
    /// <summary>
    /// Id used to change the state of the Azure IoT Hub Connector.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly string ConnectorStateChangedOperationId = "Azure IoT Connector State Changed";

    /// <summary>
    /// Starts as NullLogger, so log calls made before any factory is supplied do nothing. It is
    /// static, so a factory passed by one caller affects logging in every later call.
    /// </summary>
    private static ILogger _logger = NullLogger.Instance;
    private static readonly string LogCategory = "Aldator.AzureIoTConnector";

    /// <summary>
    /// Passed to TimeSpan.FromSeconds, so each InvokeOnce call waits at most 30 seconds.
    /// </summary>
    private const int INVOKE_ONCE_TIMEOUT = 30; // in seconds
    /// <summary>
    /// This directory and the executable name below are handed to StartPreinstalledIG, so the
    /// worker must already be installed under these names.
    /// </summary>
    private const string IG_WORKER_DIR = "Aldator.Modules.AzureIoTConnector";
    private const string IG_EXE_NAME = "AldaTor.Modules.AzureIoTConnector.IgWorker.exe";

    #region Internal Utility Functions
    /// <summary>
    /// The IG name is rebuilt from the whitespace-stripped id and connection type, so it matches
    /// the name used when StartAzureIoTHubConnector created the IG. The IG must be running for the
    /// invoke to reach it.
    /// </summary>
    internal static void SignalIgOfStateChange(string connectorIdChecked, GridConnection conn, AzureIoTConnectorCommand command, ILogger logger)
    {
        string igName = Helper.CreateConnectorIGName(connectorIdChecked, ConnectionType.AzureIoTHub.ToString());
        AzureIoTConnectorParameter iotParams = new()
        {
            CommandId = command
        };

        // Only CommandId is set, so CommandParameter is serialized as null.
        MemoryStream ms = new();
        CamelCaseJsonSerialization.Serialize(iotParams, ms);
        byte[] args = ms.ToArray();
        InvokeResponse resp = conn.InvokeOnce(igName, ConnectorStateChangedOperationId, args, TimeSpan.FromSeconds(INVOKE_ONCE_TIMEOUT));
        String failedMsg = string.Empty;
        switch (resp.Result)
        {
            // The worker's callback threw. Its error bytes are decoded as UTF-8 and logged;
            // without error data a generic message is used and nothing is logged. Both paths
            // throw.
            case ServerResult.UnhandledExceptionInCallback:
                if (resp.ErrorData != null)
                {
                    failedMsg = Encoding.UTF8.GetString(resp.ErrorData);
                    _logger.LogError(failedMsg);
                }
                else
                {
                    failedMsg = "Unhandled exception during the message player command invocation.";
                }
                throw new Exception(failedMsg);
            case ServerResult.InvokeCompleted:
                if (resp.ResultObject == null)
                {
                    throw new Exception("The 'signalIg' invoke operation unexpectedly returned a null result.");
                }

                // The result is a JSON list with one entry per host. Each failed host appends
                // "Host <ip> - <message>. ", so two failing hosts yield two such segments in one
                // message.
                var results = CamelCaseJsonSerialization.Deserialize<List<InvokeOnceEvalHostResult>>(new MemoryStream(resp.ResultObject));
                foreach (var failure in results!.Where(r => r.Result == false))
                {
                    failedMsg += $"Host {failure.HostIP} - {failure.ResultMessage}. ";
                }
                // An empty list means no host handled the command. It counts as a failure and
                // replaces any accumulated text.
                if (results.Count == 0)
                {
                    failedMsg = "No hosts processed the 'signalIg' invoke operation.";
                }

                // A non-empty message means at least one host failed or none answered.
                if (failedMsg.Length > 0)
                {
                    _logger.LogError(failedMsg);
                    throw new Exception(failedMsg);
                }
                break;
            // Any other server result is rejected rather than treated as success.
            default:
                throw new NotSupportedException($"Unexpected invoke response: {resp.Result}");
        }
    }

    ///<summary>
    /// Updates being invoked connector metadata object
    ///</summary>
    internal static void UpdateConnectorStateObject(string objKey, string connectorId, ConnectorControlCommand eControlCommand, GridConnection conn, 
                                                    EventListenerConfigurationParameter param)
    {
        // The cache reads and writes ConnectorMetadata in the connector metadata namespace using
        // camel-case JSON.
        var cache = new CacheBuilder<string, ConnectorMetadata>(ConnectorConstants.ConnectorMetadataNamespace, conn)
            .SetSerialization(CamelCaseJsonSerialization.Serialize<ConnectorMetadata>, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
            .Build();

        // If the key is absent, the factory builds Disabled metadata, applies the command, and
        // stores it, giving Added with no lock to release. If the key exists, the result is
        // Retrieved and the entry is held under an exclusive lock.
        var readResp = cache.ReadExclusiveOrAdd(objKey, () => 
        {
            ConnectorMetadata connectorMetadata = new (connectorId, ConnectionType.AzureIoTHub, ConnectorState.Disabled);
            ConnectorMetadata.ModifyConnectorState(eControlCommand, connectorMetadata);
            return connectorMetadata;
        });

        switch (readResp.Result)
        {
            case ServerResult.Retrieved:
                var connectorMetadata = readResp.Value!;
                ConnectorMetadata.ModifyConnectorState(eControlCommand, connectorMetadata);
                // The lock token from the read must be passed back so the update also releases the
                // exclusive hold. Any result other than Updated throws.
                var updateResp = cache.UpdateAndReleaseExclusive(objKey, connectorMetadata, readResp.LockToken, null, null);
                if (updateResp.Result != ServerResult.Updated)
                {
                    throw new Exception($"Unexpected response from AldaTor service while updating Azure IoT connector metadata object: {updateResp.Result}.");
                }
                break;

            case ServerResult.Added:
                break;

            default:
                throw new Exception($"Unexpected response from AldaTor service while accessing Azure IoT connector state object: {readResp.Result}.");
        }
    }

    ///<summary>
    /// Remove  the metadata which is stopped by user
    ///</summary>
    internal static void RemoveConnectorStateObject(string objKey, GridConnection conn)
    {
        var cache = new CacheBuilder<string, ConnectorMetadata>(ConnectorConstants.ConnectorMetadataNamespace, conn)
            .SetSerialization(CamelCaseJsonSerialization.Serialize<ConnectorMetadata>, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
            .Build();

        // The result of Remove is not checked, so a missing entry does not raise here.
        cache.Remove(objKey);
    }
    #endregion

    /// <summary>
    /// Configure mapping and client. Create an invocation grid object to host the device client and mapping.
    /// </summary>
    public static void StartAzureIoTHubConnector(string connectorId, string eventHubName, string eventHubConnectionString, string eventHubEventsEndpoint, 
                                                string storageConnectionString, string consumerGroupName, int maxBatchSize, GridConnection aldatorGridConnection, InitialConnectorState initialState, 
                                                ILoggerFactory? loggerFactory = null)
    {
        // Start, Stop, Enable and Disable all strip whitespace the same way, so a single connector
        // id maps to one IG name.
        string connectorIdChecked = Helper.RemoveWhitespaces(connectorId);

        ConnectionType eConnectionType = ConnectionType.AzureIoTHub;
        string igName = Helper.CreateConnectorIGName(connectorIdChecked, eConnectionType.ToString());

        if (loggerFactory != null)
        {
            _logger = loggerFactory.CreateLogger(LogCategory);
        }

        EventListenerConfigurationParameter param = new()
        {
            ConnectorId = connectorIdChecked,
            EventHubName = eventHubName,
            EventHubConnectionString = eventHubConnectionString,
            EventHubEventsEndpoint = eventHubEventsEndpoint,
            StorageConnectionString = storageConnectionString,
            ConsumerGroupName = consumerGroupName,
            SourceNamespace = igName,
            MaxBatchSize = maxBatchSize
        };

        MemoryStream ms = new();
        // This uses the default serializer, so names come from the JsonPropertyName attributes.
        // SourceNamespace has no attribute and is written as "SourceNamespace".
        JsonSerializer.Serialize(ms, param);
        byte[] args = ms.ToArray();

        try
        {
            ConnectorControlCommand eControlCommand = ConnectorControlCommand.StartAsEnabled;
            // Only InitialConnectorState.Disabled selects StartAsDisabled; any other value starts
            // the connector enabled.
            if (initialState == InitialConnectorState.Disabled)
            {
                eControlCommand = ConnectorControlCommand.StartAsDisabled;
            }

            // The state key is built from the connection type alone, not from the connector id.
            UpdateConnectorStateObject(Helper.CreateConnectorStateObjectKey(eConnectionType.ToString()), connectorId, eControlCommand, aldatorGridConnection, param);

            // The order is metadata first, then IG launch with the config as its startup
            // parameter, then the Start signal, which needs the IG to exist.
            InvocationGridManager.StartPreinstalledIG(aldatorGridConnection, igName: igName, 
                executableName: IG_EXE_NAME, cmdLineParams: null, workingDir: IG_WORKER_DIR, startupParam: args);
            
            // Call the igworker to do the start up stuff.
            SignalIgOfStateChange(connectorIdChecked, aldatorGridConnection, AzureIoTConnectorCommand.Start, _logger);
        }
        catch (Exception ex)
        {
            // Any failure in the three steps above stops the IG to undo a partial start, then
            // rethrows with the full formatted exception text.
            StringBuilder errFormatted = new();
            ex.WriteTo(errFormatted);
            string message = $"Unexpected error while starting up '{connectorIdChecked}' Azure IoT Connector. {errFormatted.ToString()}";
            _logger?.LogError(ex, message);
            InvocationGridManager.StopIG(aldatorGridConnection, igName);
            throw new Exception(message, ex);
        }
    }

    /// <summary>
    /// Destroy the Azure IoT Hub Connector resources in the grid.
    /// </summary>
    public static void StopAzureIoTHubConnector(string connectorId, GridConnection aldatorGridConnection, ILoggerFactory? loggerFactory = null)
    {
        string connectorIdChecked = Helper.RemoveWhitespaces(connectorId);
        if (loggerFactory != null)
        {
            _logger = loggerFactory.CreateLogger(LogCategory);
        }

        try
        {
            // The IG's existence is probed first, so Stop still removes the metadata entry when
            // the IG is already gone.
            string igName = Helper.CreateConnectorIGName(connectorIdChecked, ConnectionType.AzureIoTHub.ToString());
            bool connectorIGExist = true;

            try
            {
                var igId = igName.ToInvocationGridId();
                // The retrieved object is discarded; only whether ObjectNotFoundException is
                // thrown matters.
                _ = InvocationGridManager.RetrieveInvocationGridObject(aldatorGridConnection, igId)!;
            }
            catch (ObjectNotFoundException)
            {
                // connector IG does not exist
                connectorIGExist = false;
            }

            if (connectorIGExist)
            {
                InvocationGridManager.StopIG(aldatorGridConnection, igName);
            }
            RemoveConnectorStateObject(Helper.CreateConnectorStateObjectKey(ConnectionType.AzureIoTHub.ToString()), aldatorGridConnection);
        }
        catch (Exception ex)
        {
            // Any failure, including one from StopIG or the cache removal, is logged and rethrown
            // with the connector id.
            string message = $"Exception occurred while stopping '{connectorIdChecked}' Azure IoT Connector ({ex.Message}).";
            _logger?.LogError(ex, message);
            throw new Exception(message, ex);
        }
    }

    /// <summary>
    /// Enable the Azure IoT Hub Connector.
    /// </summary>
    public static void EnableAzureIoTHubConnector(GridConnection aldatorGridConnection, string connectorId, ILoggerFactory? loggerFactory = null)
    {
        string connectorIdChecked = Helper.RemoveWhitespaces(connectorId);
        if (loggerFactory != null)
        {
            _logger = loggerFactory.CreateLogger(LogCategory);
        }

        try
        {
            // Call the igworker to post settings.
            SignalIgOfStateChange(connectorIdChecked, aldatorGridConnection, AzureIoTConnectorCommand.Enable, _logger);
        }
        catch (Exception ex)
        {
            string message = $"Exception occurred while enabling '{connectorIdChecked}' Azure IoT Connector ({ex.Message}).";
            _logger?.LogError(ex, message);
            throw new Exception(message, ex);
        }
    }

    /// <summary>
    /// Disable the Azure IoT Hub Connector.
    /// </summary>
    public static void DisableAzureIoTHubConnector(string connectorId, GridConnection aldatorGridConnection, ILoggerFactory? loggerFactory = null)
    {

        string connectorIdChecked = Helper.RemoveWhitespaces(connectorId);
        if (loggerFactory != null)
        {
            _logger = loggerFactory.CreateLogger(LogCategory);
        }

        try
        {
            // Call the igworker to post settings.
            SignalIgOfStateChange(connectorIdChecked, aldatorGridConnection, AzureIoTConnectorCommand.Disable, _logger);
        }
        catch (Exception ex)
        {
            string message = $"Exception occurred while disabling '{connectorIdChecked}' Azure IoT Connector ({ex.Message}).";
            _logger?.LogError(ex, message);
            throw new Exception(message, ex);
        }
    }
}
