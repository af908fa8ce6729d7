/*
 * Keeps the control object of the running message recording in a grid cache and stops the
 * recording when that object expires. Initialize must run first: it fixes the recording duration,
 * connects to the grid and builds the cache through BuildCache. BuildCache gives each entry an
 * absolute timeout of that duration and registers the expiration handler. StartMessageRecording
 * stores the control object under one fixed key. StartMessageRecordingConnector launches the
 * connector through ServiceManager with the same duration and grid connection. When the entry
 * expires, the handler reads it back and asks IMessageRecordingService, taken from a new scope, to
 * stop the recording.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Connectors.Common;
using Aldator.Connectors.Common.MessageRecording;
using Aldator.MessageRecording.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Web;

#nullable enable

namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    public class MessageRecordingConnectorService : DeploymentCrudService<MessageRecordingStateControl>, IMessageRecordingConnectorService
    {
        private readonly IConfiguration _configuration;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ILogger<MessageRecordingConnectorService> _logger;

        /// <summary>
        /// Recording duration in seconds, set by Initialize and read both for the cache timeout and
        /// for the connector timeout. It stays 0 until Initialize runs.
        /// </summary>
        private int _msgRecDurationSeconds;

        private bool _initialized = false;
        /// <summary>
        /// Shared by BuildCache, the expiration handler and StartMessageRecordingConnector.
        /// Initialize only connects and builds the cache while this is still null.
        /// </summary>
        private GridConnection? _gridConnection = null;

        public MessageRecordingConnectorService(DeploymentService deploymentService, IConfiguration configuration, IServiceScopeFactory serviceScopeFactory, ILogger<MessageRecordingConnectorService> logger) : base(deploymentService)
        {
            _configuration = configuration;
            _serviceScopeFactory = serviceScopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Runs when a cache entry expires. It returns Remove in every case, even for an unexpected
        /// key or a failed stop, and it logs errors instead of throwing them out of the event
        /// callback.
        /// </summary>
        protected async Task<ObjectDisposition> MsgRecControlObjectExpEventHandler(string key, ExpirationType type)
        {
            ObjectDisposition objDisposition = ObjectDisposition.Remove;
            try
            {
                if (string.CompareOrdinal(key, "DT_msg_recording") == 0)
                {
                    // Reads the entry through the connection captured in BuildCache. A null result
                    // is only logged, and nothing is stopped.
                    MessageRecordingStateControl? recCtrlObj = await GetAsync(_gridConnection!.ConnectionString, "DT_msg_recording");
                    if (recCtrlObj != null)
                    {
                        using var scope = _serviceScopeFactory.CreateScope();
                        _logger.LogInformation($"[MsgRecControlObjectExpEventHandler] Deleting the Message Recording connector '{recCtrlObj.Name}'");
                        // GetRequiredService throws when the service is not registered, and that
                        // exception ends in the catch below.
                        IMessageRecordingService? msgRecSvc = scope.ServiceProvider.GetRequiredService<IMessageRecordingService>();
                        if (msgRecSvc != null)
                        {
                            // The stored user name, external organisation and deployment ids,
                            // recording id and name together address the recording to stop.
                            await msgRecSvc.StopMessageRecording(recCtrlObj.UserName, new ExternalDeploymentKey(recCtrlObj.ExtOrgId, recCtrlObj.ExtDeploymentId), recCtrlObj.Id, recCtrlObj.Name);
                        }
                        else
                        {
                            _logger.LogError("[MsgRecControlObjectExpEventHandler] Unable to retrieve IMessageRecordingService.");
                        }
                    }
                    else 
                    {
                        _logger.LogWarning("[MsgRecControlObjectExpEventHandler] Unable to retrieve the MessageRecordingStateControl object.");
                    }
                }
                else
                {
                    _logger.LogWarning($"[MsgRecControlObjectExpEventHandler] unexpected object key: {key}, but it will be expired/removed.");
                }
            }
            catch (Exception e)
            {
                StringBuilder sb = new();
                e.WriteTo(sb);
                _logger.LogError("[MsgRecControlObjectExpEventHandler] Could not stop the Message Recording connector. " + sb.ToString());
            }

            return objDisposition;
        }

        protected override string CacheName => "__aldator_msg_recording_control";

        /// <summary>
        /// Every item maps to the same key, so the cache holds at most one control object at a
        /// time.
        /// </summary>
        protected override string? GetKeyForItem(MessageRecordingStateControl item)
        {
            return "DT_msg_recording";
        }

        /// <summary>
        /// Called through CacheFactory from Initialize. It reads _msgRecDurationSeconds while
        /// building, so that field has to be set first, as Initialize does.
        /// </summary>
        protected override Cache<string, MessageRecordingStateControl> BuildCache(GridConnection gridConnection, string cacheName)
        {
            _logger.LogInformation("[MessageRecordingConnectorService] The MessageRecordingConnectorService.BuildCache method is called.");
            
            // Extract the grid connection to be used in the expiration event handler.  
            _gridConnection = gridConnection;

            var cache = new CacheBuilder<string, MessageRecordingStateControl>(cacheName, _gridConnection)
                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<MessageRecordingStateControl>)
                .SetObjectTimeout(TimeSpan.FromSeconds(_msgRecDurationSeconds), TimeoutType.Absolute)
                .Build();

            _logger.LogInformation("[MessageRecordingConnectorService] Setting up the expiration event handler for objects in the '__aldator_msg_recording_control' namespace.");
            // The lambda captures this instance, so expiry events use this service's logger, scope
            // factory and grid connection.
            ServiceEvents.SetExpirationHandler(cache, (string expKey, ExpirationType expType) => MsgRecControlObjectExpEventHandler(expKey, expType));

            return cache;
        }
        /// <summary>
        /// Initializes the service with the connection string to AldaTor StateServer, as well as the default
        /// for the message recording duration.
        /// </summary>
        /// <param name="connectionString">The connection string to AldaTor StateServer.</param>
        /// <param name="msgRecDurationSeconds">Number of seconds to message recording duration. 
        /// If zero or less, a default value is taken from appsettings.json (while inside the initialization routine).</param>
        public async Task Initialize(string connectionString, int msgRecDurationSeconds)
        {
            if (!_initialized)
            {
                // Falls back to 3600 seconds when the setting is absent. A non-numeric value makes
                // Convert.ToInt32 throw.
                int defaultDurationSeconds = Convert.ToInt32(_configuration.GetValue<string>("MsgRecConnectorDefaultDurationSeconds") ?? "3600");
                _logger.LogInformation("[MessageRecordingConnectorService] Initializing MessageRecordingConnectorService.");
                
                // For example, Initialize(cs, 0) with the setting at 600 stores 600, while
                // Initialize(cs, 120) stores 120 whatever the setting says.
                if (msgRecDurationSeconds <= 0)
                {
                    _logger.LogWarning($"[MessageRecordingConnectorService] The provided message recording duration seconds value '{msgRecDurationSeconds}' is not set. It will be reset to default value '{defaultDurationSeconds}' seconds (from appsettings.json).");
                    msgRecDurationSeconds = defaultDurationSeconds;
                }
                this._msgRecDurationSeconds = msgRecDurationSeconds;

                // If a connection already exists, no new connection is made and the cache is not
                // built again here.
                if (_gridConnection == null)
                {
                    _gridConnection = GridConnection.Connect(connectionString);
                    _ = await CacheFactory<string, MessageRecordingStateControl>.GetCacheAsync(connectionString, CacheName, BuildCache);
                }

                // Later calls return at once, so the duration chosen by the first call stays in
                // force.
                _initialized = true;
            }
        }
        
        /// <summary>
        /// Hands the control object and its deployment to the base class's AddOrUpdateAsync.
        /// </summary>
        public async Task StartMessageRecording(Deployment deployment, MessageRecordingStateControl msgRecControlObject)
        {
            await AddOrUpdateAsync(deployment, msgRecControlObject);
        }

        public async Task<MessageRecordingCommandResult> StartMessageRecordingConnector(string connectorId, string recordingId, string recordingName, int maxRecordingSizeMB)
        {
            InitialConnectorState initialState = InitialConnectorState.Enabled; 
            MessageRecordingCommandResult result = new MessageRecordingCommandResult(true, string.Empty, MessageRecordingActionReturnCode.CommandCompletedSuccessfully);
            // The connector id arrives URL-encoded, so a %2F in it becomes a slash.
            var connId = HttpUtility.UrlDecode(connectorId);
            // recordingId must be a UTC timestamp in year-month-day, T, hour-minute-second form
            // with dashes as separators, and it is turned into Unix seconds. A mismatch throws
            // FormatException here, before the try block, so it reaches the caller instead of
            // becoming a failed result.
            var timestamp = DateTimeOffset.ParseExact(recordingId, "yyyy-MM-ddTHH-mm-ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToUnixTimeSeconds();
            TimeSpan timeout = TimeSpan.FromSeconds(_msgRecDurationSeconds);

            try
            {
                await ServiceManager.StartMessageRecordingConnector(connId, recordingId, recordingName, timestamp, timeout, maxRecordingSizeMB, 
                    _gridConnection, initialState, _logger);
            }
            catch (Exception ex)
            {
                StringBuilder sb = new();
                ex.WriteTo(sb);
                var exMsg = sb.ToString();
                _logger.LogError($"{exMsg}");
                // The failure message is the StartConnectorFailed exit string followed by the
                // first line of the exception text. If that text has no newline, or starts with
                // one, nothing is appended.
                var rqmsg = MessageRecordingActionReturnCodeExtension.ToExitString(MessageRecordingActionReturnCode.StartConnectorFailed);
                var firstLineex = exMsg.IndexOf('\n');
                if (firstLineex > 0)
                {
                    var firstline = exMsg.Substring(0, firstLineex);
                    rqmsg += firstline;
                }
                result = new MessageRecordingCommandResult(false, rqmsg, MessageRecordingActionReturnCode.StartConnectorFailed);
            }
            return result;


        }
    }    
}
