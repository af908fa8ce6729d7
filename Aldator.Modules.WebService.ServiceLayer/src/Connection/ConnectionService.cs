/*
 * Manages the connections stored under a deployment: adding, deleting, deploying, disabling,
 * enabling and restarting them, one at a time or in bulk, and reading them back. Public overloads
 * resolve the deployment and load its connections through Entity Framework, then check the
 * connection's stored status. They call a private routine that works against the data grid, and
 * finally persist the changed status with SaveChangesAsync. The grid routines write a per-type
 * ConnectorMetadata entry into a shared cache, start or stop the connector's invocation grid or
 * the Azure IoT Hub listener, and invoke the connector to initialise it or apply its state. On
 * many failure paths the cache entry is removed and the grid stopped before the exception reaches
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Connectors.Common;
using Aldator.Modules.AzureIoTConnector.Client;
using Aldator.Modules.Common;
using Aldator.Modules.Common.PersistenceProviderDefinitions;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats;
using System.Data;
using System.Text;
using System.Web;

namespace Aldator.Modules.WebService.ServiceLayer.Connection
{
    using Connection = Aldator.Modules.WebService.DataLayer.EfClasses.Connection;

    /// <summary>
    /// Each public operation comes as a pair of overloads: one keyed by user, organisation and
    /// deployment name, one keyed by user and ExternalDeploymentKey. Both forward to a private
    /// overload taking the loaded Deployment entity. The private grid routines (StartConnection,
    /// StopConnection, DisableConnection, EnableConnection, RestartConnection) change
    /// Connection.Status only in memory. Every caller is responsible for calling SaveChangesAsync
    /// afterwards so that the new status reaches the database.
    /// </summary>
    public class ConnectionService : IConnectionService
    {
        /// <summary>
        /// The single Entity Framework context used for loading deployments, explicitly loading
        /// their collections and saving changes. Entities returned by the helpers stay tracked by
        /// it, so a status set on a Connection anywhere in this class is written by the next
        /// SaveChangesAsync.
        /// </summary>
        private readonly DataContext _context;
        /// <summary>
        /// Read only by GetActiveConnectionNames and GetActiveConnection, which block on its
        /// GetAllAsync result to see which connectors the grid reports as enabled.
        /// </summary>
        private readonly IConnectionMetadataService _connectionMetadataService;
        /// <summary>
        /// Starts and stops the per-connection PMI/live statistics on the server and clears stored
        /// statistic results. Start and restart call it after the connector is running; stop calls
        /// it after the grid is torn down.
        /// </summary>
        private readonly IModuleOrConnectionStatsService _moduleOrConnectionStatsService;
        private readonly ILogger<ConnectionService> _logger;

        public ConnectionService(
            DataContext dataContext,
            IConnectionMetadataService connectionMetadataService,
            IModuleOrConnectionStatsService moduleOrConnectionStatsService,
            ILogger<ConnectionService> logger)
        {
            _context = dataContext;
            _connectionMetadataService = connectionMetadataService;
            _moduleOrConnectionStatsService = moduleOrConnectionStatsService;
            _logger = logger;
        }

        /// <summary>
        /// Resolves a deployment by user, organisation and deployment name through a
        /// DeploymentService built on the same context. It then loads the Connections collection. A
        /// null or empty userName or deploymentName throws ArgumentException before any query runs.
        /// orgName is passed through unchecked.
        /// </summary>
        private WebService.DataLayer.EfClasses.Deployment GetDeploymentWithConnectionEntities(string userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }
            if (string.IsNullOrEmpty(deploymentName))
            {
                throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName));
            }
            DeploymentService deploymentService = new(_context);
            WebService.DataLayer.EfClasses.Deployment deployment = deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
            // Connections is not loaded with the deployment, so every later SingleOrDefault, Where
            // or foreach over deployment.Connections depends on this explicit load. Without it
            // those lookups would see an empty or unloaded collection.
            _context.Entry(deployment).Collection(d => d.Connections).Load();
            return deployment;
        }

        /// <summary>
        /// Same as the name-based overload, but looks the deployment up by ExternalDeploymentKey.
        /// Only userName is validated here; the key itself goes straight to
        /// DeploymentService.GetDeploymentEntity.
        /// </summary>
        public WebService.DataLayer.EfClasses.Deployment GetDeploymentWithConnectionEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }
            DeploymentService deploymentService = new(_context);
            WebService.DataLayer.EfClasses.Deployment deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
            _context.Entry(deployment).Collection(d => d.Connections).Load();
            return deployment;
        }

        /// <summary>
        /// Finds one connection by exact, case-sensitive name in the already loaded Connections
        /// collection and loads its ConnectionParameters. A missing name throws
        /// KeyNotFoundException. Two connections with the same name would make SingleOrDefault
        /// throw InvalidOperationException.
        /// </summary>
        private WebService.DataLayer.EfClasses.Connection GetConnectionEntity(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            Connection? connection = deployment.Connections.SingleOrDefault(c => c.ConnectionName == connectionName);
            if (connection == null)
            {
                throw new KeyNotFoundException($"Connection '{connectionName}' does not exist");
            }
            // Parameters are needed by StartConnection and GetConnection; loading them here means
            // those callers can read ConnectionParameters.Count and iterate without a further
            // query.
            _context.Entry(connection).Collection(c => c.ConnectionParameters).Load();
            return connection;
        }

        /// <summary>
        /// Tears a connection down on the grid: stops its invocation grid, removes the connector's
        /// metadata entry, stops its PMI statistics and clears their results. It then marks the
        /// entity NotDeployed. It does not save; DeleteConnection saves afterwards. An unknown
        /// connection type throws before anything on the grid is touched.
        /// </summary>
        private async Task StopConnection(WebService.DataLayer.EfClasses.Deployment deployment, WebService.DataLayer.EfClasses.Connection connection)
        {
            // ConnectionParameters stays null when the collection was never loaded. In that case
            // it is loaded here, so every grid routine sees the parameters whichever lookup path
            // brought the entity in.
            if (connection.ConnectionParameters == null)
            {
                await _context.Entry(connection).Collection(c => c.ConnectionParameters).LoadAsync();
            }

            // Each grid routine opens its own GridConnection from the deployment's stored
            // connection string. No connection is kept on the service between calls.
            GridConnection gridConnection = GridConnection.Connect(deployment.AldatorConnectionString);

            ConnectionType connType = ConnectionType.Unspecified;
            // Maps the UI-facing type text stored on the connection back to the ConnectionType
            // enum. Any text the extension does not recognise yields Unspecified, which is
            // rejected on the next line.
            connType = connType.FromUiFriendlyString(connection.Type);
            if (connType == ConnectionType.Unspecified)
            {
                throw new Exception($"Connector type undefined: {connection.Type}");
            }
            // The cache key depends only on the connector type, not on the connection name. For
            // ConnectionType.AzureKafka the key is "AzureKafkaConnector", for SimpleQueueService
            // it is "SimpleQueueServiceConnector".
            string metadataKey = string.Format("{0}Connector", connType.ToString());
            // The invocation grid name is built from the connection name with its whitespace
            // removed plus the type name. Start, stop, restart and the invoke helpers must all
            // derive it the same way to address the same grid.
            string igName = Helper.CreateConnectorIGName(Helper.RemoveWhitespaces(connection.ConnectionName), connType.ToString());

            // The grid is stopped before its metadata is deleted and before statistics are
            // removed. The stats calls run last, so a failure in StopIG leaves the statistics and
            // the NotDeployed status untouched.
            InvocationGridManager.StopIG(gridConnection, igName);
            DeleteInvocationGridMetadata(gridConnection, metadataKey);

            //remove the pmi/live stats
            await _moduleOrConnectionStatsService.StopServerPMIForConnectorStatsAsync(deployment, connection.ConnectionName);

            //clear the results
            await _moduleOrConnectionStatsService.ClearConnectionStatsResultsAsync(deployment, connection.ConnectionName);
            // Only the in-memory entity changes here; the status reaches the database through the
            // caller's SaveChangesAsync.
            connection.Status = ConnectionStatus.NotDeployed;
        }

        /// <summary>
        /// Brings a connection up on the grid. It writes an Enabled ConnectorMetadata entry, then
        /// starts the type-specific connector: the Azure IoT Hub listener, or a preinstalled Java
        /// invocation grid for Kafka and SQS that is initialised and enabled by invoke. It then
        /// starts PMI statistics and marks the entity Running. Any exception leaves the status
        /// unchanged. Most failure paths remove the metadata entry written at the start.
        /// </summary>
        private async Task StartConnection(WebService.DataLayer.EfClasses.Deployment deployment, WebService.DataLayer.EfClasses.Connection connection)
        {
            if (connection.ConnectionParameters == null)
            {
                await _context.Entry(connection).Collection(c => c.ConnectionParameters).LoadAsync();
            }

            ConnectionType connType = ConnectionType.Unspecified;
            connType = connType.FromUiFriendlyString(connection.Type);
            if (connType == ConnectionType.Unspecified)
            {
                throw new Exception("Undefined connection type: " + connection.Type);
            }

            GridConnection gridConnection = GridConnection.Connect(deployment.AldatorConnectionString);
            // Opens the connector-metadata cache in the shared namespace with camel-case JSON
            // serialization. DeleteInvocationGridMetadata and the disable and enable routines
            // build the same cache, so all of them read and write the same entries.
            Cache<string, ConnectorMetadata> cache = new CacheBuilder<string, ConnectorMetadata>(Constants.ConnectorMetadataNamespace, gridConnection)
                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
                .Build();

            string metadataKey = string.Format("{0}Connector", connType.ToString());
            ConnectorMetadata value = new ConnectorMetadata(connection.ConnectionName, connType, ConnectorState.Enabled);

            // The metadata is written before the connector starts, and the branches below remove
            // it again on failure. A null response is accepted; any result other than Added or
            // Updated aborts the start before any grid work.
            var response = cache.AddOrUpdate(metadataKey, value);
            if (response != null && response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
            {
                throw new Exception("Invalid request; improper properties or topic configuration.");
            }

            string igName = Helper.CreateConnectorIGName(Helper.RemoveWhitespaces(connection.ConnectionName), connType.ToString());

            switch (connType)
            {
                case ConnectionType.AzureIoTHub:
                    {
                        // The stored connection name is URL-decoded for the IoT Hub listener only.
                        // The invocation grid name and the metadata value still use the stored,
                        // undecoded name.
                        String urlDecodedConnName = System.Web.HttpUtility.UrlDecode(connection.ConnectionName);
                        string eventHubName = string.Empty;
                        string eventHubConnectionString = string.Empty;
                        string eventHubEventsEP = string.Empty;
                        string storageConnectionString = string.Empty;
                        string consumerGroupName = string.Empty;
                        // Parameters not present on the connection keep these defaults: empty
                        // strings for the hub, endpoint, storage and consumer group settings, and
                        // a batch size of 5.
                        int maxBatchSize = 5;

                        // Parameters are matched by exact display name. If the same name appears
                        // twice, the later one in enumeration order wins. Names that match none of
                        // the six are ignored.
                        foreach (ConnectionParameter param in connection.ConnectionParameters)
                        {
                            if (param.ParameterName == "Event Hub Name")
                            {
                                eventHubName = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Event Hub Connection String")
                            {
                                eventHubConnectionString = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Event Hub Events Endpoint")
                            {
                                eventHubEventsEP = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Storage Connection String")
                            {
                                storageConnectionString = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Consumer Group Name")
                            {
                                consumerGroupName = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Maximum Batch Size")
                            {
                                // A "Maximum Batch Size" argument that is not a valid integer
                                // makes int.Parse throw FormatException before the listener is
                                // started and before the metadata cleanup below runs.
                                maxBatchSize = int.Parse(param.Argument);
                                continue;
                            }
                        }
                        try
                        {
                            EventListenerManager.StartAzureIoTHubConnector(urlDecodedConnName,
                                eventHubName,
                                eventHubConnectionString,
                                eventHubEventsEP,
                                storageConnectionString,
                                consumerGroupName,
                                maxBatchSize,
                                gridConnection, InitialConnectorState.Enabled, loggerFactory: null);
                        }
                        catch (Exception ioiEx)
                        {
                            // The full exception text is logged, the Enabled metadata entry is
                            // removed, and the error is rethrown as ApplicationException. That
                            // type is the one AddNewConnection and the bulk methods catch and
                            // collect.
                            StringBuilder sb = new StringBuilder();
                            ioiEx.WriteTo(sb);
                            _logger.LogError(sb.ToString());
                            cache.Remove(metadataKey);
                            throw new ApplicationException($"Unable to start the Azure IoT Hub Connector '{urlDecodedConnName}' due to the following error: {ioiEx.Message}.");
                        }
                        break;
                    }
                case ConnectionType.AzureKafka:
                case ConnectionType.OnPremKafka:
                    {
                        // The Kafka connector runs as a preinstalled invocation grid under java.
                        // The grid name, classpath argument and main class name together form the
                        // java launch command.
                        string preinstalledIGName = "Aldator.Modules.KafkaConnector";
                        string runArgsPredecor = "-classpath *";
                        string runArgsPostcedor = string.Empty;
                        string run = "com.aldatorsoftware.modules.connectors.kafka.KafkaConnectorMain";

                        // The format puts the extra JVM argument first, then the classpath, then
                        // the main class. With runArgsPostcedor empty the result is " -classpath *
                        // com.aldatorsoftware.modules.connectors.kafka.KafkaConnectorMain", with a
                        // leading space.
                        string fullArgumentString = string.Format("{0} {1} {2}", runArgsPostcedor, runArgsPredecor, run);

                        // The connector type as a 4-byte integer in the machine's byte order. It
                        // is the payload of the "Init connector" and "Enable connector" invokes.
                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);

                        // Query parameters
                        Dictionary<string, object>? connectorSettings = null;
                        Dictionary<string, string>? moduleTopics = null;
                        // "On-premises Kafka connect properties" is parsed as Java properties and
                        // "Azure Connection String" is turned into Kafka properties. Both assign
                        // connectorSettings, so if both are present the one enumerated later wins.
                        // "Topics" supplies the module-to-topic map.
                        foreach (var param in connection.ConnectionParameters)
                        {
                            if (param.ParameterName == "On-premises Kafka connect properties")
                            {
                                connectorSettings = SLHelper.ParseJavaProperties(param.Argument);
                            }
                            if (param.ParameterName == "Azure Connection String")
                            {
                                connectorSettings = SLHelper.CreateAzureKafkaProperties(param.Argument);
                            }
                            if (param.ParameterName == "Topics")
                            {
                                moduleTopics = SLHelper.ParseModuleTopicsFile(param.Argument);
                            }
                        }
                        // Both settings and topics must have been found. Otherwise the Enabled
                        // metadata entry is removed and the start is refused before any grid is
                        // launched.
                        if (connectorSettings == null || moduleTopics == null)
                        {
                            cache.Remove(metadataKey);
                            throw new Exception("Invalid request; improper properties or topic configuration.");
                        }
                        // Connection name, numeric type, settings and topics are serialised into
                        // the startup object bytes that StartPreinstalledIG hands to the launched
                        // grid.
                        byte[] startupObjArgBytes = KafkaConnectorStartupObject.ToBytes(new KafkaConnectorStartupObject(connection.ConnectionName, (int)connType, connectorSettings, moduleTopics));
                        try
                        {
                            InvocationGridManager.StartPreinstalledIG(gridConnection, igName, "java", fullArgumentString, preinstalledIGName, startupObjArgBytes);
                        }
                        catch (Exception)
                        {
                            // If the grid cannot be launched, the metadata entry is removed and
                            // the original exception is rethrown unchanged. Its type therefore
                            // decides whether bulk callers collect it.
                            cache.Remove(metadataKey);
                            DeleteInvocationGridMetadata(gridConnection, metadataKey);
                            throw;
                        }
                        // Init must run before Enable. Each invoke must be acknowledged by every
                        // active gateway, and either helper stops the grid and removes the
                        // metadata before throwing.
                        InitKafkaConnector(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        UpdateKafkaConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                case ConnectionType.SimpleQueueService:
                    {
                        string preinstalledIGName = "Aldator.Modules.SqsConnector";
                        string runArgsPredecor = "-classpath *";
                        string runArgsPostcedor = "-Dlog4j.configurationFile=\"C:\\ProgramData\\AldaTor Software\\PreinstalledIG\\Aldator.Modules.SqsConnector\\log4j2.xml\"";
                        string run = "com.aldatorsoftware.modules.connectors.sqs.SimpleQueueServiceConnectorMain";

                        string fullArgumentString = string.Format("{0} {1} {2}", runArgsPostcedor, runArgsPredecor, run);

                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);

                        // Query parameters
                        string? accessKey = null;
                        string? privateKey = null;
                        string? queueRegion = null;
                        string? queueUrl = null;
                        foreach (var param in connection.ConnectionParameters)
                        {
                            if (param.ParameterName == "AWS Access key")
                            {
                                accessKey = param.Argument;
                            }
                            if (param.ParameterName == "AWS Private Key")
                            {
                                privateKey = param.Argument;
                            }
                            if (param.ParameterName == "AWS Queue Region")
                            {
                                queueRegion = param.Argument;
                            }
                            if (param.ParameterName == "AWS Queue URL")
                            {
                                queueUrl = param.Argument;
                            }
                        }
                        // For SQS, any credential, region or URL parameter that is absent is
                        // passed as null into the startup object. Matching is by exact display
                        // name, and for duplicates the later one wins.
                        byte[] startupObjArgBytes = SqsConnectorStartupObject.ToBytes(new SqsConnectorStartupObject(connection.ConnectionName, (int)connType, accessKey, privateKey, queueRegion, queueUrl));
                        try
                        {
                            InvocationGridManager.StartPreinstalledIG(gridConnection, igName, "java", fullArgumentString, preinstalledIGName, startupObjArgBytes);
                        }
                        catch (Exception)
                        {
                            // Launch failure removes the metadata entry through
                            // DeleteInvocationGridMetadata and rethrows the original exception.
                            DeleteInvocationGridMetadata(gridConnection, metadataKey);
                            throw;
                        }
                        InitSqsConnector(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        UpdateSqsConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                default:
                    // A recognised type with no start branch here has its metadata entry removed
                    // before the start is refused.
                    cache.Remove(metadataKey);
                    throw new Exception("Connector type unspecified.");
            }

            //create pmi/live stats for selected error counters
            await _moduleOrConnectionStatsService.StartServerPMIForConnectorStatsAsync(deployment, connection.ConnectionName);

            // Reached only after the connector has started and statistics are set up; the caller
            // persists this status.
            connection.Status = ConnectionStatus.Running;
        }

        /// <summary>
        /// Switches a running connector to disabled. It overwrites the type's metadata entry with
        /// ConnectorState.Disabled, then tells the connector through the IoT Hub listener API or
        /// the "Enable connector" invoke. It then marks the entity Disabled for the caller to save.
        /// The invocation grid stays up, which is why EnableConnection can resume without
        /// restarting it.
        /// </summary>
        private async Task DisableConnection(WebService.DataLayer.EfClasses.Deployment deployment, WebService.DataLayer.EfClasses.Connection connection)
        {
            if (connection.ConnectionParameters == null)
            {
                await _context.Entry(connection).Collection(c => c.ConnectionParameters).LoadAsync();
            }

            GridConnection gridConnection = GridConnection.Connect(deployment.AldatorConnectionString);
            Cache<string, ConnectorMetadata> cache = new CacheBuilder<string, ConnectorMetadata>(Constants.ConnectorMetadataNamespace, gridConnection)
                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
                .Build();

            ConnectionType connType = ConnectionType.Unspecified;
            connType = connType.FromUiFriendlyString(connection.Type);
            if (connType == ConnectionType.Unspecified)
            {
                throw new Exception("Undefined connection type: " + connection.Type);
            }

            string metadataKey = string.Format("{0}Connector", connType.ToString());
            ConnectorMetadata cm = new ConnectorMetadata(connection.ConnectionName, connType, ConnectorState.Disabled);

            // The state written here is what distinguishes a disable from an enable for Kafka and
            // SQS. Both paths send the same "Enable connector" invoke after updating this entry.
            var result = cache.AddOrUpdate(metadataKey, cm);
            if (result != null && result.Result != ServerResult.Added && result.Result != ServerResult.Updated)
            {
                throw new Exception("Invalid request; improper properties or topic configuration.");
            }

            string igName = Helper.CreateConnectorIGName(Helper.RemoveWhitespaces(connection.ConnectionName), connType.ToString());

            switch (connType)
            {
                case ConnectionType.Unspecified:
                    throw new Exception("Connector type unspecified (e).");
                case ConnectionType.AzureIoTHub:
                    {
                        // The IoT Hub listener is addressed by the URL-decoded connection name,
                        // matching the name it was started under in StartConnection.
                        String urlDecodedConnName = System.Web.HttpUtility.UrlDecode(connection.ConnectionName);
                        try
                        {
                            EventListenerManager.DisableAzureIoTHubConnector(urlDecodedConnName, gridConnection, loggerFactory: null);
                        }
                        catch (Exception ioiEx)
                        {
                            // Failures are logged in full and rethrown as ApplicationException so
                            // that DisableAllConnections collects them. The Disabled metadata
                            // entry already written is not rolled back here.
                            StringBuilder sb = new StringBuilder();
                            ioiEx.WriteTo(sb);
                            _logger.LogError(sb.ToString());
                            throw new ApplicationException($"Error disabling Azure IoT Hub connector '{urlDecodedConnName}' due to the following error: {ioiEx.Message}.");
                        }
                        break;
                    }
                case ConnectionType.OnPremKafka:
                case ConnectionType.AzureKafka:
                    {
                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);
                        // If the connector does not acknowledge on every active gateway, this
                        // helper stops the invocation grid and removes the metadata entry before
                        // throwing.
                        UpdateKafkaConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                case ConnectionType.SimpleQueueService:
                    {
                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);
                        UpdateSqsConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                default:
                    throw new Exception("Connector type unspecified.");
            }

            // Set only after the connector accepted the change; saved by the calling method.
            connection.Status = ConnectionStatus.Disabled;
        }

        /// <summary>
        /// Mirror of DisableConnection. It writes ConnectorState.Enabled into the type's metadata
        /// entry, tells the connector through the IoT Hub listener API or the "Enable connector"
        /// invoke, then marks the entity Running. The invocation grid is assumed to be up already
        /// from an earlier start; nothing here launches it.
        /// </summary>
        private async Task EnableConnection(WebService.DataLayer.EfClasses.Deployment deployment, WebService.DataLayer.EfClasses.Connection connection)
        {
            if (connection.ConnectionParameters == null)
            {
                await _context.Entry(connection).Collection(c => c.ConnectionParameters).LoadAsync();
            }

            GridConnection gridConnection = GridConnection.Connect(deployment.AldatorConnectionString);
            Cache<string, ConnectorMetadata> cache = new CacheBuilder<string, ConnectorMetadata>(Constants.ConnectorMetadataNamespace, gridConnection)
                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>)
                .Build();

            ConnectionType connType = ConnectionType.Unspecified;
            connType = connType.FromUiFriendlyString(connection.Type);
            if (connType == ConnectionType.Unspecified)
            {
                throw new Exception("Undefined connection type: " + connection.Type);
            }

            string metadataKey = string.Format("{0}Connector", connType.ToString());
            ConnectorMetadata cm = new ConnectorMetadata(connection.ConnectionName, connType, ConnectorState.Enabled);

            // The Enabled state must be in the cache before the invoke below, because for Kafka
            // and SQS the invoke payload is only the connector type.
            var result = cache.AddOrUpdate(metadataKey, cm);
            if (result != null && result.Result != ServerResult.Added && result.Result != ServerResult.Updated)
            {
                throw new Exception("Invalid request; improper properties or topic configuration.");
            }

            string igName = Helper.CreateConnectorIGName(Helper.RemoveWhitespaces(connection.ConnectionName), connType.ToString());

            switch (connType)
            {
                case ConnectionType.Unspecified:
                    throw new Exception("Connector type unspecified (e).");
                case ConnectionType.AzureIoTHub:
                    {
                        String urlDecodedConnName = System.Web.HttpUtility.UrlDecode(connection.ConnectionName);
                        try
                        {
                            // The argument order differs from DisableAzureIoTHubConnector: the
                            // grid connection comes first here.
                            EventListenerManager.EnableAzureIoTHubConnector(gridConnection, urlDecodedConnName, loggerFactory: null);
                        }
                        catch (Exception ioiEx)
                        {
                            StringBuilder sb = new StringBuilder();
                            ioiEx.WriteTo(sb);
                            _logger.LogError(sb.ToString());
                            throw new ApplicationException($"Error enabling Azure IoT Hub connector '{urlDecodedConnName}' due to the following error: {ioiEx.Message}.");
                        }
                        break;
                    }
                case ConnectionType.OnPremKafka:
                case ConnectionType.AzureKafka:
                    {
                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);
                        UpdateKafkaConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                case ConnectionType.SimpleQueueService:
                    {
                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);
                        UpdateSqsConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                default:
                    throw new Exception("Connector type unspecified.");
            }

            // Enabling restores Running, the same status a fresh start sets.
            connection.Status = ConnectionStatus.Running;
        }

        /// <summary>
        /// Stops the connection's invocation grid and starts the connector again from its stored
        /// parameters. It then restarts PMI statistics and marks the entity Running. The metadata
        /// entry is not rewritten here, so it keeps whatever state the cache already holds for this
        /// connector type.
        /// </summary>
        private async Task RestartConnection(WebService.DataLayer.EfClasses.Deployment deployment, WebService.DataLayer.EfClasses.Connection connection)
        {
            if (connection.ConnectionParameters == null)
            {
                await _context.Entry(connection).Collection(c => c.ConnectionParameters).LoadAsync();
            }

            GridConnection gridConnection = GridConnection.Connect(deployment.AldatorConnectionString);

            ConnectionType connType = ConnectionType.Unspecified;
            connType = connType.FromUiFriendlyString(connection.Type);
            if (connType == ConnectionType.Unspecified)
            {
                throw new Exception("Undefined connection type: " + connection.Type);
            }

            string metadataKey = string.Format("{0}Connector", connType.ToString());
            // The same grid name used at start is used to stop the running grid before the type
            // branch launches it again. Stopping happens for every type, including IoT Hub.
            string igName = Helper.CreateConnectorIGName(Helper.RemoveWhitespaces(connection.ConnectionName), connType.ToString());

            //stop connector
            InvocationGridManager.StopIG(gridConnection, igName);

            //start connector
            switch (connType)
            {
                // Parameter extraction and the listener start match StartConnection. Failures are
                // rethrown as ApplicationException without touching the metadata entry.
                case ConnectionType.AzureIoTHub:
                    {
                        String urlDecodedConnName = System.Web.HttpUtility.UrlDecode(connection.ConnectionName);
                        string eventHubName = string.Empty;
                        string eventHubConnectionString = string.Empty;
                        string eventHubEventsEP = string.Empty;
                        string storageConnectionString = string.Empty;
                        string consumerGroupName = string.Empty;
                        int maxBatchSize = 5;

                        foreach (ConnectionParameter param in connection.ConnectionParameters)
                        {
                            if (param.ParameterName == "Event Hub Name")
                            {
                                eventHubName = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Event Hub Connection String")
                            {
                                eventHubConnectionString = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Event Hub Events Endpoint")
                            {
                                eventHubEventsEP = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Storage Connection String")
                            {
                                storageConnectionString = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Consumer Group Name")
                            {
                                consumerGroupName = param.Argument;
                                continue;
                            }
                            if (param.ParameterName == "Maximum Batch Size")
                            {
                                maxBatchSize = int.Parse(param.Argument);
                                continue;
                            }
                        }
                        try
                        {
                            EventListenerManager.StartAzureIoTHubConnector(urlDecodedConnName,
                                eventHubName,
                                eventHubConnectionString,
                                eventHubEventsEP,
                                storageConnectionString,
                                consumerGroupName,
                                maxBatchSize,
                                gridConnection, InitialConnectorState.Enabled, loggerFactory: null);
                        }
                        catch (Exception ioiEx)
                        {
                            StringBuilder sb = new StringBuilder();
                            ioiEx.WriteTo(sb);
                            _logger.LogError(sb.ToString());
                            throw new ApplicationException($"Unable to start the Azure IoT Hub Connector '{urlDecodedConnName}' due to the following error: {ioiEx.Message}.");
                        }
                        break;
                    }
                case ConnectionType.AzureKafka:
                case ConnectionType.OnPremKafka:
                    {
                        string preinstalledIGName = "Aldator.Modules.KafkaConnector";
                        string runArgsPredecor = "-classpath *";
                        // Unlike the start path, the Kafka restart passes a log4j configuration
                        // file as the first JVM argument, ahead of the classpath and main class.
                        string runArgsPostcedor = "-Dlog4j.configurationFile=\"C:\\ProgramData\\AldaTor Software\\PreinstalledIG\\Aldator.Modules.KafkaConnector\\log4j2.xml\"";
                        string run = "com.aldatorsoftware.modules.connectors.kafka.KafkaConnectorMain";

                        string fullArgumentString = string.Format("{0} {1} {2}", runArgsPostcedor, runArgsPredecor, run);

                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);

                        // Query parameters
                        Dictionary<string, object>? connectorSettings = null;
                        Dictionary<string, string>? moduleTopics = null;
                        foreach (var param in connection.ConnectionParameters)
                        {
                            if (param.ParameterName == "On-premises Kafka connect properties")
                            {
                                connectorSettings = SLHelper.ParseJavaProperties(param.Argument);
                            }
                            if (param.ParameterName == "Azure Connection String")
                            {
                                connectorSettings = SLHelper.CreateAzureKafkaProperties(param.Argument);
                            }
                            if (param.ParameterName == "Topics")
                            {
                                moduleTopics = SLHelper.ParseModuleTopicsFile(param.Argument);
                            }
                        }
                        // Missing settings or topics refuse the restart. The grid was already
                        // stopped above, so the connector stays down and the stored status is
                        // unchanged.
                        if (connectorSettings == null || moduleTopics == null)
                        {
                            throw new Exception("Invalid request; improper properties or topic configuration.");
                        }
                        byte[] startupObjArgBytes = KafkaConnectorStartupObject.ToBytes(new KafkaConnectorStartupObject(connection.ConnectionName, (int)connType, connectorSettings, moduleTopics));
                        try
                        {
                            InvocationGridManager.StartPreinstalledIG(gridConnection, igName, "java", fullArgumentString, preinstalledIGName, startupObjArgBytes);
                        }
                        catch (Exception)
                        {
                            // A failed relaunch removes the type's metadata entry and rethrows the
                            // original exception.
                            DeleteInvocationGridMetadata(gridConnection, metadataKey);
                            throw;
                        }
                        InitKafkaConnector(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        UpdateKafkaConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                case ConnectionType.SimpleQueueService:
                    {
                        string preinstalledIGName = "Aldator.Modules.SqsConnector";
                        string runArgsPredecor = "-classpath *";
                        string runArgsPostcedor = "-Dlog4j.configurationFile=\"C:\\ProgramData\\AldaTor Software\\PreinstalledIG\\Aldator.Modules.SqsConnector\\log4j2.xml\"";
                        string run = "com.aldatorsoftware.modules.connectors.sqs.SimpleQueueServiceConnectorMain";

                        string fullArgumentString = string.Format("{0} {1} {2}", runArgsPostcedor, runArgsPredecor, run);

                        byte[] connectorTypeAsByteArr = BitConverter.GetBytes((int)connType);

                        // Query parameters
                        string? accessKey = null;
                        string? privateKey = null;
                        string? queueRegion = null;
                        string? queueUrl = null;
                        foreach (var param in connection.ConnectionParameters)
                        {
                            if (param.ParameterName == "AWS Access key")
                            {
                                accessKey = param.Argument;
                            }
                            if (param.ParameterName == "AWS Private Key")
                            {
                                privateKey = param.Argument;
                            }
                            if (param.ParameterName == "AWS Queue Region")
                            {
                                queueRegion = param.Argument;
                            }
                            if (param.ParameterName == "AWS Queue URL")
                            {
                                queueUrl = param.Argument;
                            }
                        }
                        byte[] startupObjArgBytes = SqsConnectorStartupObject.ToBytes(new SqsConnectorStartupObject(connection.ConnectionName, (int)connType, accessKey, privateKey, queueRegion, queueUrl));
                        try
                        {
                            InvocationGridManager.StartPreinstalledIG(gridConnection, igName, "java", fullArgumentString, preinstalledIGName, startupObjArgBytes);
                        }
                        catch (Exception)
                        {
                            DeleteInvocationGridMetadata(gridConnection, metadataKey);
                            throw;
                        }
                        InitSqsConnector(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        UpdateSqsConnectorStatus(gridConnection, igName, metadataKey, connectorTypeAsByteArr);
                        break;
                    }
                default:
                    throw new Exception("Connector type unspecified.");
            }

            //create pmi/live stats for selected error counters
            await _moduleOrConnectionStatsService.StartServerPMIForConnectorStatsAsync(deployment, connection.ConnectionName);

            // Saved by the caller. A restart of a connection stored as Error also ends in Running
            // when it succeeds.
            connection.Status = ConnectionStatus.Running;
        }

        /// <summary>
        /// Name-keyed entry point; loads the deployment with its connections and forwards to the
        /// shared overload.
        /// </summary>
        public Task AddNewConnection(string userName, string orgName, string deploymentName, ConnectionDetails newConnection)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return AddNewConnection(deployment, newConnection);
        }

        public Task AddNewConnection(string userName, ExternalDeploymentKey externalDeploymentKey, ConnectionDetails newConnection)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return AddNewConnection(deployment, newConnection);
        }

        /// <summary>
        /// Adds a connection built from ConnectionDetails to an already loaded deployment. If its
        /// requested status is Running, the connector is started first. The entity is attached and
        /// saved only after the start succeeds. A null newConnection throws ArgumentNullException.
        /// An existing connection with the same exact name throws DuplicateNameException.
        /// </summary>
        public async Task AddNewConnection(WebService.DataLayer.EfClasses.Deployment deployment, ConnectionDetails newConnection)
        {
            if (newConnection == null)
            {
                throw new ArgumentNullException(nameof(newConnection));
            }
            if (deployment.Connections.SingleOrDefault(c => c.ConnectionName == newConnection.ConnectionName) != null)
            {
                throw new DuplicateNameException($"A connection named {newConnection.ConnectionName} already exists within this deployment.");
            }

            // Parameters are copied one per dictionary entry: key to ParameterName, value to
            // Argument. A null Parameters dictionary throws at the Count read.
            Connection c = new()
            {
                ConnectionName = newConnection.ConnectionName,
                Status = newConnection.Status,
                Type = newConnection.Type,
                ConnectionParameters = new List<ConnectionParameter>(newConnection.Parameters.Count)
            };

            foreach (var newParam in newConnection.Parameters)
            {
                ConnectionParameter param = new()
                {
                    ParameterName = newParam.Key,
                    Argument = newParam.Value
                };
                c.ConnectionParameters.Add(param);
            }

            // Only Running triggers a grid start. Any other requested status, such as NotDeployed
            // or Disabled, is stored as given without touching the grid.
            if (c.Status == ConnectionStatus.Running)
            {
                try
                {
                    // The ConnectionParameters list is already populated, so StartConnection skips
                    // its lazy load for this new entity.
                    await StartConnection(deployment, c);
                }
                catch (ApplicationException)
                {
                    // On an ApplicationException the status is reset and the exception rethrown.
                    // Because the Add below is skipped, the connection is neither attached nor
                    // saved. Other exception types also skip the add.
                    c.Status = ConnectionStatus.NotDeployed;
                    throw;
                }
            }

            // The connection is attached to the tracked deployment, and SaveChangesAsync inserts
            // it together with its parameters.
            deployment.Connections.Add(c);
            await _context.SaveChangesAsync();
        }

        public Task DeleteConnection(string userName, string orgName, string deploymentName, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return DeleteConnection(deployment, connectionName);
        }

        public Task DeleteConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return DeleteConnection(deployment, connectionName);
        }

        /// <summary>
        /// Deletes a connection by exact name. A missing name throws KeyNotFoundException. The
        /// connector is always torn down on the grid first, whatever its status, and only then is
        /// the entity removed and saved.
        /// </summary>
        private async Task DeleteConnection(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            Connection? toDelete = deployment.Connections.SingleOrDefault(c => c.ConnectionName == connectionName);
            if (toDelete == null)
            {
                throw new KeyNotFoundException($"Connection '{connectionName}' does not exist");
            }

            // If StopConnection throws, the remove and save below never run and the connection
            // stays in the database.
            await StopConnection(deployment, toDelete);
            await _moduleOrConnectionStatsService.ClearConnectionStatsResultsAsync(deployment, connectionName);

            // Removing the tracked entity marks it for deletion; whether its parameters go with it
            // depends on the model's delete configuration.
            _context.Remove(toDelete);
            await _context.SaveChangesAsync();
        }

        public Task<IEnumerable<string>> DeployAllConnections(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return DeployAllConnections(deployment);
        }

        public Task<IEnumerable<string>> DeployAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return DeployAllConnections(deployment);
        }

        /// <summary>
        /// Starts every connection currently NotDeployed, skipping persistence providers, and
        /// returns the names that started. Each failure of the three collected types is logged and
        /// the loop continues. Any other exception type leaves the loop at once and skips the save.
        /// </summary>
        private async Task<IEnumerable<string>> DeployAllConnections(WebService.DataLayer.EfClasses.Deployment deployment)
        {
            // A deferred query. Any() evaluates it once to return early on an empty result, and
            // the foreach evaluates it again. Status changes made by StartConnection therefore do
            // not remove already visited items.
            IEnumerable<Connection> stoppedConns = deployment.Connections.Where(c => c.Status == ConnectionStatus.NotDeployed && !PersistenceProviderStatics.IsPersistenceProvider(c.Type));
            if (!stoppedConns.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> deployedConnectionNames = new();
            List<Exception> exceptions = new();
            foreach (var conn in stoppedConns)
            {
                // KeyNotFoundException is logged at information level, InvalidOperationException
                // at debug level and ApplicationException at error level. All three are kept for
                // the aggregate thrown after the save.
                try
                {
                    await StartConnection(deployment, conn);
                    deployedConnectionNames.Add(conn.ConnectionName);
                }
                catch (KeyNotFoundException knfEx)
                {
                    _logger.LogInformation(knfEx, "Attempted to deploy a connection that does not exist: " + conn.ConnectionName);
                    exceptions.Add(knfEx);
                }
                catch (InvalidOperationException ioEx)
                {
                    _logger.LogDebug(ioEx, $"Connection {conn.ConnectionName} could not be deployed: {ioEx.Message}");
                    exceptions.Add(ioEx);
                }
                catch (ApplicationException aEx)
                {
                    _logger.LogError(aEx, $"Could not deploy {conn.ConnectionName} connection: {aEx.Message}");
                    exceptions.Add(aEx);
                }
            }
            // Saved even when some starts failed, so the Running status of every connection that
            // did start is persisted before any aggregate is thrown.
            await _context.SaveChangesAsync();

            if (exceptions.Count == 0)
            {
                return deployedConnectionNames;
            }
            // Callers receive the successful names in Data["successes"]. For example, with two
            // NotDeployed connections where the second throws ApplicationException, the aggregate
            // holds one inner exception and successes holds the first name.
            throw new AggregateException("One or more errors occurred when deploying all connections.", exceptions)
            {
                Data = { ["successes"] = deployedConnectionNames }
            };
        }

        public Task DeployConnection(string userName, string orgName, string deploymentName, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return DeployConnection(deployment, connectionName);
        }

        public Task DeployConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return DeployConnection(deployment, connectionName);
        }

        /// <summary>
        /// Starts one connection. GetConnectionEntity loads its parameters, throwing
        /// KeyNotFoundException when the name is unknown. Persistence providers are rejected with
        /// ArgumentException. Running and Disabled are rejected with InvalidOperationException.
        /// NotDeployed and Error pass through to StartConnection and the save.
        /// </summary>
        private async Task DeployConnection(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            Connection? conn = GetConnectionEntity(deployment, connectionName);

            if (PersistenceProviderStatics.IsPersistenceProvider(conn.Type))
            {
                throw new ArgumentException("A persistence provider cannot be enabled or disabled.");
            }
            if (conn.Status == ConnectionStatus.Running)
            {
                throw new InvalidOperationException($"{connectionName} is already deployed within this deployment.");
            }
            if (conn.Status == ConnectionStatus.Disabled)
            {
                throw new InvalidOperationException($"{connectionName} is already deployed but disabled within this deployment. Please re-enable the connection instead.");
            }

            await StartConnection(deployment, conn);
            await _context.SaveChangesAsync();
        }

        public Task<IEnumerable<string>> DisableAllConnections(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return DisableAllConnections(deployment);
        }

        public Task<IEnumerable<string>> DisableAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return DisableAllConnections(deployment);
        }

        /// <summary>
        /// Disables every Running connection that is not a persistence provider and returns the
        /// disabled names. Collection, logging, saving and the Data["successes"] aggregate follow
        /// the same pattern as DeployAllConnections.
        /// </summary>
        private async Task<IEnumerable<string>> DisableAllConnections(WebService.DataLayer.EfClasses.Deployment deployment)
        {
            IEnumerable<Connection> startedConns = deployment.Connections.Where(c => c.Status == ConnectionStatus.Running && !PersistenceProviderStatics.IsPersistenceProvider(c.Type));
            if (!startedConns.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> disabledConnNames = new();
            List<Exception> exceptions = new();
            foreach (var conn in startedConns)
            {
                try
                {
                    await DisableConnection(deployment, conn);
                    disabledConnNames.Add(conn.ConnectionName);
                }
                catch (KeyNotFoundException knfEx)
                {
                    _logger.LogInformation(knfEx, $"Attempted to disable a connection that does not exist: {conn.ConnectionName}");
                    exceptions.Add(knfEx);
                }
                catch (InvalidOperationException ioEx)
                {
                    _logger.LogDebug(ioEx, $"Connection {conn.ConnectionName} could not be disabled: {ioEx.Message}");
                    exceptions.Add(ioEx);
                }
                catch (ApplicationException aEx)
                {
                    _logger.LogError(aEx, $"Could not disable {conn.ConnectionName} connection: {aEx.Message}");
                    exceptions.Add(aEx);
                }
            }
            await _context.SaveChangesAsync();

            if (exceptions.Count == 0)
            {
                return disabledConnNames;
            }
            throw new AggregateException("One or more errors occurred when disabling all connections.", exceptions)
            {
                Data = { ["successes"] = disabledConnNames }
            };
        }

        public Task DisableConnection(string userName, string orgName, string deploymentName, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return DisableConnection(deployment, connectionName);
        }

        public Task DisableConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return DisableConnection(deployment, connectionName);
        }

        /// <summary>
        /// Disables one connection by exact name. Unknown names throw KeyNotFoundException and
        /// persistence providers throw ArgumentException. A connection already Disabled or still
        /// NotDeployed throws InvalidOperationException. Running and Error pass through to the grid
        /// routine and the save.
        /// </summary>
        private async Task DisableConnection(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            Connection? conn = deployment.Connections.SingleOrDefault(c => c.ConnectionName == connectionName);
            if (conn == null)
            {
                throw new KeyNotFoundException($"Connection '{connectionName}' does not exist");
            }

            if (PersistenceProviderStatics.IsPersistenceProvider(conn.Type))
            {
                throw new ArgumentException("Cannot disable a persistence provider.");
            }
            if (conn.Status == ConnectionStatus.Disabled)
            {
                throw new InvalidOperationException($"{conn.ConnectionName} is already disabled within this deployment.");
            }
            if (conn.Status == ConnectionStatus.NotDeployed)
            {
                throw new InvalidOperationException($"{conn.ConnectionName} is not yet deployed within this deployment.");
            }

            await DisableConnection(deployment, conn);
            await _context.SaveChangesAsync();
        }

        public Task<IEnumerable<string>> EnableAllConnections(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return EnableAllConnections(deployment);
        }

        public Task<IEnumerable<string>> EnableAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return EnableAllConnections(deployment);
        }

        /// <summary>
        /// Enables every Disabled connection that is not a persistence provider and returns the
        /// enabled names. Failures are collected, logged and aggregated as in the other bulk
        /// methods, after the successful statuses are saved.
        /// </summary>
        private async Task<IEnumerable<string>> EnableAllConnections(WebService.DataLayer.EfClasses.Deployment deployment)
        {
            IEnumerable<Connection> disabledConns = deployment.Connections.Where(c => c.Status == ConnectionStatus.Disabled && !PersistenceProviderStatics.IsPersistenceProvider(c.Type));
            if (!disabledConns.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> enabledConnNames = new();
            List<Exception> exceptions = new();
            foreach (var conn in disabledConns)
            {
                try
                {
                    await EnableConnection(deployment, conn);
                    enabledConnNames.Add(conn.ConnectionName);
                }
                catch (KeyNotFoundException knfEx)
                {
                    _logger.LogInformation(knfEx, $"Attempted to enable a connection that does not exist: {conn.ConnectionName}");
                    exceptions.Add(knfEx);
                }
                catch (InvalidOperationException ioEx)
                {
                    _logger.LogDebug(ioEx, $"Connection {conn.ConnectionName} could not be enabled: {ioEx.Message}");
                    exceptions.Add(ioEx);
                }
                catch (ApplicationException aEx)
                {
                    _logger.LogError(aEx, $"Could not enable {conn.ConnectionName} connection: {aEx.Message}");
                    exceptions.Add(aEx);
                }
            }
            await _context.SaveChangesAsync();

            if (exceptions.Count == 0)
            {
                return enabledConnNames;
            }
            throw new AggregateException("One or more errors occurred when enabling all connections.", exceptions)
            {
                Data = { ["successes"] = enabledConnNames }
            };
        }

        public Task EnableConnection(string userName, string orgName, string deploymentName, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return EnableConnection(deployment, connectionName);
        }

        public Task EnableConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return EnableConnection(deployment, connectionName);
        }

        /// <summary>
        /// Enables one connection by exact name. Unknown names and persistence providers are
        /// rejected as in DisableConnection. Running or NotDeployed throw
        /// InvalidOperationException, so only Disabled or Error reach EnableConnection.
        /// </summary>
        private async Task EnableConnection(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            Connection? conn = deployment.Connections.SingleOrDefault(c => c.ConnectionName == connectionName);
            if (conn == null)
            {
                throw new KeyNotFoundException($"Connection '{connectionName}' does not exist");
            }

            if (PersistenceProviderStatics.IsPersistenceProvider(conn.Type))
            {
                throw new ArgumentException("A persistence provider cannot be enabled or disabled.");
            }
            if (conn.Status == ConnectionStatus.Running)
            {
                throw new InvalidOperationException($"{connectionName} is already deployed and running within this deployment.");
            }
            if (conn.Status == ConnectionStatus.NotDeployed)
            {
                throw new InvalidOperationException($"{connectionName} is not yet deployed within this deployment.");
            }
            await EnableConnection(deployment, conn);
            await _context.SaveChangesAsync();
        }

        public ConnectionDetails GetConnection(string userName, string orgName, string deploymentName, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return GetConnection(deployment, connectionName);
        }

        public ConnectionDetails GetConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return GetConnection(deployment, connectionName);
        }

        /// <summary>
        /// Copies one connection and its loaded parameters into a ConnectionDetails. Unknown names
        /// throw KeyNotFoundException from GetConnectionEntity.
        /// </summary>
        private ConnectionDetails GetConnection(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            var conn = GetConnectionEntity(deployment, connectionName);

            ConnectionDetails connectionDetails = new()
            {
                ConnectionName = conn.ConnectionName,
                Status = conn.Status,
                Type = conn.Type,
                Parameters = new Dictionary<string, string>(conn.ConnectionParameters.Count)
            };
            foreach (var param in conn.ConnectionParameters)
            {
                // Dictionary.Add throws ArgumentException if two stored parameters share the same
                // ParameterName.
                connectionDetails.Parameters.Add(param.ParameterName, param.Argument);
            }
            return connectionDetails;
        }

        public IEnumerable<ConnectionDetails> GetAllConnections(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return GetAllConnections(deployment);
        }

        public IEnumerable<ConnectionDetails> GetAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return GetAllConnections(deployment);
        }

        /// <summary>
        /// An iterator: nothing runs until the caller enumerates. Each connection's parameters are
        /// then loaded synchronously as it is reached, so the context must still be alive when the
        /// result is enumerated.
        /// </summary>
        private IEnumerable<ConnectionDetails> GetAllConnections(WebService.DataLayer.EfClasses.Deployment deployment)
        {
            foreach (var conn in deployment.Connections)
            {
                _context.Entry(conn).Collection(c => c.ConnectionParameters).Load();
                ConnectionDetails connectionDetails = new()
                {
                    ConnectionName = conn.ConnectionName,
                    Status = conn.Status,
                    Type = conn.Type,
                    Parameters = new Dictionary<string, string>(conn.ConnectionParameters.Count)
                };
                foreach (var param in conn.ConnectionParameters)
                {
                    connectionDetails.Parameters.Add(param.ParameterName, param.Argument);
                }
                yield return connectionDetails;
            }
        }

        /// <summary>
        /// The result is a lazy projection over the already loaded Connections collection; no
        /// further query runs when it is enumerated.
        /// </summary>
        public IEnumerable<string> GetConnectionNames(string userName, string orgName, string deploymentName)
        {
            return GetDeploymentWithConnectionEntities(userName, orgName, deploymentName).Connections.Select(c => c.ConnectionName);
        }

        public IEnumerable<string> GetConnectionNames(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            return GetDeploymentWithConnectionEntities(userName, externalDeploymentKey).Connections.Select(c => c.ConnectionName);
        }

        /// <summary>
        /// Returns every persistence provider's name plus the names of connections whose grid
        /// metadata has the Enabled flag set. The call blocks on the asynchronous metadata read
        /// through GetAwaiter().GetResult().
        /// </summary>
        public IEnumerable<string> GetActiveConnectionNames(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            List<string> activeConnections = new();
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);

            List<ConnectorMetadata>? connectorMetadatas = _connectionMetadataService.GetAllAsync(deployment).GetAwaiter().GetResult().ToList();
            if (connectorMetadatas != null)
            {
                // Metadata is matched on its Id. HasFlag treats ConnectorState as flags, so a
                // state that combines Enabled with other bits still counts as active.
                activeConnections = connectorMetadatas.Where(x => x.ConnectorState.HasFlag(ConnectorState.Enabled)).Select(c => c.Id).ToList();
            }

            // For example, with connections P (persistence provider), K (Enabled in metadata) and
            // S (Disabled in metadata), the result is P and K. A connection with no metadata entry
            // at all is left out unless it is a persistence provider.
            return deployment.Connections.Where(c => PersistenceProviderStatics.IsPersistenceProvider(c.Type) || activeConnections.Contains(c.ConnectionName)).Select(c => c.ConnectionName);
        }

        /// <summary>
        /// Finds the metadata entry whose Id equals connectionName under ordinal comparison and
        /// whose state has the Enabled flag. It returns null when there is none. The deployment
        /// lookup validates the user and key before the grid is read.
        /// </summary>
        public ConnectorMetadata GetActiveConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            List<ConnectorMetadata>? connectorMetadatas = _connectionMetadataService.GetAllAsync(deployment).GetAwaiter().GetResult().ToList();

            if (connectorMetadatas != null)
            {
                // SingleOrDefault throws InvalidOperationException if more than one enabled entry
                // carries the same Id.
                return connectorMetadatas.Where(x => string.CompareOrdinal(x.Id, connectionName) == 0).Where(x => x.ConnectorState.HasFlag(ConnectorState.Enabled)).SingleOrDefault(); ;
            }
            return null;
        }

        public Task RestartConnection(string userName, string orgName, string deploymentName, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return RestartConnection(deployment, connectionName);
        }

        public Task RestartConnection(string userName, ExternalDeploymentKey externalDeploymentKey, string connectionName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return RestartConnection(deployment, connectionName);
        }

        /// <summary>
        /// Restarts one connection by exact name. Unknown names throw KeyNotFoundException and
        /// persistence providers throw ArgumentException. Disabled or NotDeployed throw
        /// InvalidOperationException, so Running and Error proceed to the stop-and-start routine
        /// and the save.
        /// </summary>
        private async Task RestartConnection(WebService.DataLayer.EfClasses.Deployment deployment, string connectionName)
        {
            Connection? conn = deployment.Connections.SingleOrDefault(c => c.ConnectionName == connectionName);
            if (conn == null)
            {
                throw new KeyNotFoundException($"Connection '{connectionName}' does not exist");
            }
            if (PersistenceProviderStatics.IsPersistenceProvider(conn.Type))
            {
                throw new ArgumentException("Cannot restart a persistence provider.");
            }
            if (conn.Status == ConnectionStatus.Disabled)
            {
                throw new InvalidOperationException($"{connectionName} is deployed but disabled within this deployment. Please re-enable the connection.");
            }
            if (conn.Status == ConnectionStatus.NotDeployed)
            {
                throw new InvalidOperationException($"{connectionName} is not yet deployed within this deployment.");
            }
            await RestartConnection(deployment, conn);
            await _context.SaveChangesAsync();
        }

        public Task<IEnumerable<string>> RestartAllConnections(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return RestartAllConnections(deployment);
        }

        public Task<IEnumerable<string>> RestartAllConnections(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return RestartAllConnections(deployment);
        }

        /// <summary>
        /// Restarts every Running or Error connection that is not a persistence provider, so
        /// connectors marked as failed are included. Failures are collected, logged and aggregated
        /// as in the other bulk methods.
        /// </summary>
        private async Task<IEnumerable<string>> RestartAllConnections(WebService.DataLayer.EfClasses.Deployment deployment)
        {
            IEnumerable<Connection> restartableConns = deployment.Connections.Where(c => (c.Status is ConnectionStatus.Running or ConnectionStatus.Error) && !PersistenceProviderStatics.IsPersistenceProvider(c.Type));
            if (!restartableConns.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> restartedConnNames = new();
            List<Exception> exceptions = new();
            foreach (var conn in restartableConns)
            {
                try
                {
                    await RestartConnection(deployment, conn);
                    restartedConnNames.Add(conn.ConnectionName);
                }
                catch (KeyNotFoundException knfEx)
                {
                    _logger.LogInformation(knfEx, $"Attempted to restart a connection that does not exist: {conn.ConnectionName}");
                    exceptions.Add(knfEx);
                }
                catch (InvalidOperationException ioEx)
                {
                    _logger.LogDebug(ioEx, $"Connection {conn.ConnectionName} could not be restarted: {ioEx.Message}");
                    exceptions.Add(ioEx);
                }
                catch (ApplicationException aEx)
                {
                    _logger.LogError(aEx, $"Could not restart {conn.ConnectionName} connection: {aEx.Message}");
                    exceptions.Add(aEx);
                }
            }
            await _context.SaveChangesAsync();

            if (exceptions.Count == 0)
            {
                return restartedConnNames;
            }
            throw new AggregateException("One or more errors occurred when restarting all connections.", exceptions)
            {
                Data = { ["successes"] = restartedConnNames }
            };
        }

        public Task<Connection[]> SynchronizeDatagridAsync(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, orgName, deploymentName);
            return SynchronizeDatagridAsync(deployment);
        }

        public Task<Connection[]> SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            return SynchronizeDatagridAsync(deployment);
        }

        /// <summary>
        /// Performs no grid call: it returns a snapshot array of the loaded connections wrapped in
        /// an already completed task.
        /// </summary>
        public Task<Connection[]> SynchronizeDatagridAsync(WebService.DataLayer.EfClasses.Deployment deployment)
        {
            return Task.FromResult(deployment.Connections.ToArray());
        }

        /// <summary>
        /// Sends the "Init connector" invoke with the type bytes and waits up to two seconds for
        /// the response. Every failure except a null result stops the grid and removes the metadata
        /// before throwing: a callback exception, an unexpected result, a host count mismatch or a
        /// timeout.
        /// </summary>
        private void InitKafkaConnector(GridConnection gridConnection, string igName, string metadataKey, byte[] connectorTypeAsByteArr)
        {
            // Invoke start
            try
            {
                InvokeResponse res = gridConnection.InvokeOnce(igName, "Init connector", connectorTypeAsByteArr, new TimeSpan(0, 0, 2));
                string errorMessage;
                switch (res.Result)
                {
                    // ErrorData is decoded as UTF-8 and logged. Without it a fixed message is
                    // used; either way the grid is stopped and the metadata removed before
                    // throwing.
                    case ServerResult.UnhandledExceptionInCallback:
                        if (res.ErrorData != null)
                        {
                            errorMessage = Encoding.UTF8.GetString(res.ErrorData);
                            _logger.LogError(errorMessage);
                        }
                        else
                        {
                            errorMessage = "Unhandled exception during the message player command invocation.";
                        }
                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new Exception(errorMessage);
                    case ServerResult.InvokeCompleted:
                        {
                            if (res.ResultObject == null)
                            {
                                throw new Exception($"The 'init' invoke operation unexpectedly returned a null result.");
                            }

                            // The reply is a 4-byte integer count of hosts that completed the
                            // call. It must equal the number of active gateways: with 3 gateways,
                            // a reply of 2 stops the grid, removes the metadata and throws.
                            var theCount = BitConverter.ToInt32(res.ResultObject);
                            if (theCount != gridConnection.GetActiveGateways().Item1.Count)
                            {
                                InvocationGridManager.StopIG(gridConnection, igName);
                                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                                throw new Exception($"The init invoke operation did not complete on all hosts.");
                            }
                            break;
                        }
                    default:
                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new NotSupportedException($"Unexpected invoke response: {res.Result}");
                }
            }
            catch (Aldator.Client.TimeoutException)
            {
                // A grid-client timeout is turned into a general Exception that tells the user to
                // check Kafka is reachable from the hosts.
                InvocationGridManager.StopIG(gridConnection, igName);
                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                throw new Exception($"Couldn't start Kafka Connector -- ensure Kafka is started and accessible to AldaTor Hosts.");
            }
        }

        /// <summary>
        /// Same protocol as InitKafkaConnector but sends "Enable connector". Start, disable, enable
        /// and restart all use it. What the connector does depends on the ConnectorState already
        /// written to the metadata cache.
        /// </summary>
        private void UpdateKafkaConnectorStatus(GridConnection gridConnection, string igName, string metadataKey, byte[] connectorTypeAsByteArr)
        {
            // Invoke start
            try
            {
                InvokeResponse res = gridConnection.InvokeOnce(igName, "Enable connector", connectorTypeAsByteArr, new TimeSpan(0, 0, 2));
                string errorMessage;
                switch (res.Result)
                {
                    case ServerResult.UnhandledExceptionInCallback:
                        if (res.ErrorData != null)
                        {
                            errorMessage = Encoding.UTF8.GetString(res.ErrorData);
                            _logger.LogError(errorMessage);
                        }
                        else
                        {
                            errorMessage = "Unhandled exception during the message player command invocation.";
                        }

                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new Exception(errorMessage);
                    case ServerResult.InvokeCompleted:
                        {
                            if (res.ResultObject == null)
                            {
                                throw new Exception($"The 'enable' invoke operation unexpectedly returned a null result.");
                            }

                            var theCount = BitConverter.ToInt32(res.ResultObject);
                            if (theCount != gridConnection.GetActiveGateways().Item1.Count)
                            {
                                InvocationGridManager.StopIG(gridConnection, igName);
                                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                                throw new Exception($"The enable invoke operation did not complete on all hosts.");
                            }
                            break;
                        }
                    default:
                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new NotSupportedException($"Unexpected invoke response: {res.Result}");
                }
            }
            catch (Aldator.Client.TimeoutException)
            {
                InvocationGridManager.StopIG(gridConnection, igName);
                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                throw new Exception($"Couldn't start enable/disable Connector -- ensure Kafka is started and accessible to AldaTor Hosts.");
            }
        }

        /// <summary>
        /// SQS counterpart of InitKafkaConnector: the same "Init connector" invoke, two-second
        /// timeout, host count check and cleanup, with SQS-specific error text.
        /// </summary>
        private void InitSqsConnector(GridConnection gridConnection, string igName, string metadataKey, byte[] connectorTypeAsByteArr)
        {
            // Invoke start
            try
            {
                InvokeResponse res = gridConnection.InvokeOnce(igName, "Init connector", connectorTypeAsByteArr, new TimeSpan(0, 0, 2));
                string errorMessage;
                switch (res.Result)
                {
                    case ServerResult.UnhandledExceptionInCallback:
                        if (res.ErrorData != null)
                        {
                            errorMessage = Encoding.UTF8.GetString(res.ErrorData);
                            _logger.LogError(errorMessage);
                        }
                        else
                        {
                            errorMessage = "Unhandled exception during the message player command invocation.";
                        }
                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new Exception(errorMessage);
                    case ServerResult.InvokeCompleted:
                        {
                            if (res.ResultObject == null)
                            {
                                throw new Exception($"The 'init' invoke operation unexpectedly returned a null result.");
                            }

                            var theCount = BitConverter.ToInt32(res.ResultObject);
                            if (theCount != gridConnection.GetActiveGateways().Item1.Count)
                            {
                                InvocationGridManager.StopIG(gridConnection, igName);
                                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                                throw new Exception($"The init invoke operation did not complete on all hosts.");
                            }
                            break;
                        }
                    default:
                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new NotSupportedException($"Unexpected invoke response: {res.Result}");
                }
            }
            catch (Aldator.Client.TimeoutException)
            {
                InvocationGridManager.StopIG(gridConnection, igName);
                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                throw new Exception($"Couldn't start SQS Connector -- ensure SQS is accessible to AldaTor Hosts and IAM credentials are accurate.");
            }
        }

        /// <summary>
        /// SQS counterpart of UpdateKafkaConnectorStatus, sending "Enable connector" after the
        /// metadata state has been written.
        /// </summary>
        private void UpdateSqsConnectorStatus(GridConnection gridConnection, string igName, string metadataKey, byte[] connectorTypeAsByteArr)
        {
            // Invoke start
            try
            {
                InvokeResponse res = gridConnection.InvokeOnce(igName, "Enable connector", connectorTypeAsByteArr, new TimeSpan(0, 0, 2));
                string errorMessage;
                switch (res.Result)
                {
                    case ServerResult.UnhandledExceptionInCallback:
                        if (res.ErrorData != null)
                        {
                            errorMessage = Encoding.UTF8.GetString(res.ErrorData);
                            _logger.LogError(errorMessage);
                        }
                        else
                        {
                            errorMessage = "Unhandled exception during the message player command invocation.";
                        }

                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new Exception(errorMessage);
                    case ServerResult.InvokeCompleted:
                        {
                            if (res.ResultObject == null)
                            {
                                throw new Exception($"The 'enable' invoke operation unexpectedly returned a null result.");
                            }

                            var theCount = BitConverter.ToInt32(res.ResultObject);
                            if (theCount != gridConnection.GetActiveGateways().Item1.Count)
                            {
                                InvocationGridManager.StopIG(gridConnection, igName);
                                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                                throw new Exception($"The enable invoke operation did not complete on all hosts.");
                            }
                            break;
                        }
                    default:
                        InvocationGridManager.StopIG(gridConnection, igName);
                        DeleteInvocationGridMetadata(gridConnection, metadataKey);
                        throw new NotSupportedException($"Unexpected invoke response: {res.Result}");
                }
            }
            catch (Aldator.Client.TimeoutException)
            {
                InvocationGridManager.StopIG(gridConnection, igName);
                DeleteInvocationGridMetadata(gridConnection, metadataKey);
                throw new Exception($"Couldn't enable/disable Connector -- ensure SQS is accessible to AldaTor Hosts and IAM credentials are accurate.");
            }
        }

        /// <summary>
        /// Builds a fresh cache client for the connector-metadata namespace and removes one key. It
        /// is used by stop and by most failure paths to drop the per-type entry.
        /// </summary>
        private void DeleteInvocationGridMetadata(GridConnection gridConnection, string metadataKey)
        {
            CacheBuilder<string, ConnectorMetadata> cl = new CacheBuilder<string, ConnectorMetadata>(Constants.ConnectorMetadataNamespace, gridConnection);
            cl.SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<ConnectorMetadata>);
            Cache<string, ConnectorMetadata> cache = cl.Build();
            cache.Remove(metadataKey);
        }

        /// <summary>
        /// Splits the deployment's connections into persistence and messaging lists for display,
        /// leaving parameters empty to keep the result small. An empty connection list returns an
        /// empty summary.
        /// </summary>
        public ConnectionsSummary GetConnectionsSummary(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            //create the new model for the connections summary
            ConnectionsSummary connectionsSummaryModel = new ConnectionsSummary();

            // The lookup itself throws if the user name is blank, so the null check below only
            // guards the case where the deployment service returns null.
            var deployment = GetDeploymentWithConnectionEntities(userName, externalDeploymentKey);
            //if the deployment could not be retrieved, fail
            if (deployment == null)
                throw new System.Exception("The deployment info could not be retrieved.");

            //if the count is zero return the empty object
            if (deployment.Connections?.Count() == 0)
                return connectionsSummaryModel;

            //interate over each connection
            foreach (var connection in deployment.Connections)
            {
                //get the current connection
                ConnectionDetails conn = new ConnectionDetails()
                {
                    ConnectionName = connection.ConnectionName,
                    Type = connection.Type,
                    Status = connection.Status,
                    Parameters = new Dictionary<string, string>()            //connection parameters arent needed
                };

                //if the connection is a persistence provider, add it to the persistence connections
                if (PersistenceProviderStatics.IsPersistenceProvider(connection.Type))
                {
                    // Persistence is decided by the connection's type text through
                    // PersistenceProviderStatics. These are the same connections the start,
                    // disable and restart paths refuse.
                    connectionsSummaryModel.PersistenceConnections.Add(conn);
                }

                //if the connection is a message provider, add it to the messaging connections
                else
                {
                    // Every connection that is not a persistence provider goes here, whatever its
                    // status.
                    connectionsSummaryModel.MessagingConnections.Add(conn);
                }
            }

            //return the constructed model
            return connectionsSummaryModel;
        }
    }
}
