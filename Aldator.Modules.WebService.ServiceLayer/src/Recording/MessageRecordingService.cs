/*
 * Manages a deployment's message recordings across three stores: EF Core entities reached through
 * DataContext, state-control items in a grid cache keyed by recording Id, and the message
 * recording player driven by RunMessageRecordingPlayerCommand. Every public operation first loads
 * the deployment with its MessageRecordings through a helper that also registers, once per
 * instance, for IG expiration events; the expiration handler then stops an expired IG unless it is
 * the player IG and a cached item is still active. Persist, stage and delete operations skip or
 * reject recordings in an active status, write cache items and clear "<id>-lock" entries, send one
 * player command, and treat an empty result string as success; otherwise they mark entities
 * Cancelled or revert them and throw ApplicationException. Read operations copy status and later
 * start/stop times from the cache back into the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Connectors.Common;
using Aldator.Connectors.Common.MessageRecording;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Connection;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.GridLogging;
using Aldator.Modules.WebService.ServiceLayer.IGLiveTracking;
using Aldator.Modules.WebService.ServiceLayer.Providers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;
    using MessageRecording = Aldator.Modules.WebService.DataLayer.EfClasses.MessageRecording;

    /// <summary>
    /// Class for processing message recording service calls
    /// </summary>
    public class MessageRecordingService
        : DeploymentCrudService<MessageRecordingStateControl>, IMessageRecordingService
    {
        /// <summary>
        /// Shared EF Core context. The deployment helpers build DeploymentService over this same
        /// instance, so the Deployment and MessageRecording entities they return are tracked here,
        /// and each SaveChangesAsync in this class persists whatever edits were made to them before
        /// the call.
        /// </summary>
        private readonly DataContext _context;
        private readonly IConnectionService _connectionService;
        /// <summary>
        /// Used only by AddNewMessageRecording, which first initializes the connector with the
        /// deployment's connection string and then starts the recording with a state-control item.
        /// </summary>
        private readonly IMessageRecordingConnectorService _messageRecordingConnectorService;
        /// <summary>
        /// Resolves a persistence provider by name for GetRegisteredPersistencyProviderType; other
        /// methods pass provider names through as plain strings.
        /// </summary>
        private readonly IProviderService _persistenceProviderService;
        /// <summary>
        /// Supplies the grid connection whose IGs the expiration handler inspects, and receives the
        /// handler registration in RegisterForLifeCycleTracking.
        /// </summary>
        private readonly IIGLiveTrackingService _igTracker;
        private readonly ILogger<MessageRecordingService> _logger;
        /// <summary>
        /// Writes warnings tied to a user and external deployment key when bulk operations skip a
        /// recording or a delete finishes with a warning, in addition to the local _logger entry.
        /// </summary>
        private readonly IGridLogger _gridLogger;
        /// <summary>
        /// Becomes true only after a successful RegisterForLifeCycleTracking. The deployment
        /// helpers check it on every call, so a failed registration is attempted again on the next
        /// lookup, and a successful one is not repeated by this instance.
        /// </summary>
        private bool _isIGTrackingRegistered = false;

        /// <summary>
        /// The injected DeploymentService goes only to the base class; the private helpers create
        /// their own DeploymentService over _context so the entities they load share this class's
        /// context.
        /// </summary>
        public MessageRecordingService(DataContext dataContext,
                                       DeploymentService deploymentService,
                                       IConnectionService connectionService,
                                       IMessageRecordingConnectorService messageRecordingConnectorService,
                                       IProviderService persistenceProviderService,
                                       IIGLiveTrackingService igTracker,
                                       ILogger<MessageRecordingService> logger,
                                       IGridLogger gridLogger)
            : base(deploymentService)
        {
            _context = dataContext;
            _connectionService = connectionService;
            _messageRecordingConnectorService = messageRecordingConnectorService;
            _persistenceProviderService = persistenceProviderService;
            _igTracker = igTracker;
            _logger = logger;
            _gridLogger = gridLogger;
        }

        /// <summary>
        /// This method is used to review the active status of Message Recording Player IG,
        /// If none of the participated messge recordings are active, then this method is going to
        /// stop Message Recording Player IG. Otherwise, it keeps the IG alive.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        protected async Task<ObjectDisposition> ExpirationEventHandler(string key, ExpirationType type)
        {
            // Save is kept when no IG has this key, when the matched player IG must stay alive, or
            // when StopIG throws before Remove is assigned below.
            var disposition = ObjectDisposition.Save;
            try
            {
                var readyToStop = true;
                // The IG list is read fresh on every expiration through the tracker's grid
                // connection, and each IG is matched by the string form of its ID against the
                // expired key.
                var igDefinitions = InvocationGridManager.GetInvocationGrids(_igTracker.GridConnection);
                foreach (var ig in igDefinitions)
                {
                    // Exact ordinal comparison: the key must equal ID.ToString() character for
                    // character, including case.
                    if (string.CompareOrdinal(ig.ID.ToString(), key) == 0)
                    {
                        // Only the player IG gets the extra cache check; for any other matched IG
                        // readyToStop is still true, so it is stopped straight away.
                        if (0 == string.Compare(ig.Name, "__MessageRecordingPlayer_IG", StringComparison.OrdinalIgnoreCase))
                        {
                            // Returns false while any cached state-control item is Started,
                            // Persisting or Staging, which keeps the player IG running and the
                            // disposition at Save.
                            readyToStop = await CanWeStopMsgRecPlayerIG(_igTracker.GridConnection.ConnectionString);
                        }

                        if (readyToStop)
                        {
                            // The IG is stopped before the disposition changes, so a throwing
                            // StopIG leaves Save in place; the break ends the scan after the first
                            // stopped IG.
                            InvocationGridManager.StopIG(_igTracker.GridConnection, ig.Name);
                            disposition = ObjectDisposition.Remove;
                            break;
                        }
                    }
                }
                _logger.LogInformation($"[ExpirationEventHandler] IG Id: {key}, disposition: {disposition}, was IG stopped? {readyToStop}");
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the tracker always receives a disposition,
                // whatever was set before the exception.
                _logger.LogError("Could not stop IG with Id " + key, e);
            }

            return disposition;
        }

        protected override string CacheName
        {
            // Name of the grid cache holding every MessageRecordingStateControl item; "<id>-lock"
            // entries are read and removed through the same GetAsync/RemoveAsync calls.
            get { return "__aldator_msg_recordings"; }
        }

        protected override Cache<string, MessageRecordingStateControl> BuildCache(GridConnection gridConnection, string cacheName)
        {
            // Values are written and read as camel-case JSON through the paired Serialize and
            // Deserialize delegates for MessageRecordingStateControl.
            var cache = new CacheBuilder<string, MessageRecordingStateControl>(cacheName, gridConnection)
                .SetSerialization(CamelCaseJsonSerialization.Serialize<MessageRecordingStateControl>, CamelCaseJsonSerialization.Deserialize<MessageRecordingStateControl>)
                .Build();
            _logger.LogInformation($"[{nameof(MessageRecordingService)}] Building the cache with {nameof(CamelCaseJsonSerialization)} serializer.");
            return cache;
        }

        /// <summary>
        /// The cache key is the recording Id, so AddAsync, UpdateAsync and AddOrUpdateAsync for an
        /// item address the single entry of that recording; a null item is rejected with
        /// ArgumentNullException.
        /// </summary>
        protected override string GetKeyForItem(MessageRecordingStateControl item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return item.Id;
        }

        /// <summary>
        /// Called lazily by the deployment helpers with the deployment's connection string. Errors
        /// are logged and not rethrown, so the requesting operation continues without tracking and
        /// the flag stays false for a later retry.
        /// </summary>
        public async Task RegisterForLifeCycleTracking(string connectionString)
        {
            try
            {
                await _igTracker.Initialize(connectionString);
                // The handler is registered only after Initialize completes; if Initialize throws,
                // no handler is registered and the flag stays false.
                _igTracker.RegisterObjectExpirationEventHandler(ExpirationEventHandler);
                _isIGTrackingRegistered = true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error during the IG life cycle tracking registration. Connection string: {connectionString}, error: {ex.Message}");
                _isIGTrackingRegistered = false;
            }
        }

        /// <summary>
        /// This method is used to create a message recording, it also checks to see if the name
        /// is already in use within the deployment.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="newMessageRecording"></param>
        /// <returns></returns>
        /// <exception cref="DuplicateNameException"></exception>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task AddNewMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, MessageRecordingMetadata newMessageRecording)
        {
            // This helper also loads the deployment's Connections, which AddNewConnection works
            // with below.
            var deployment = GetDeploymentWithMsgAndConnEntities(userName, externalDeploymentKey);
            // Duplicates are judged by RecordingId, not by Name. SingleOrDefault throws
            // InvalidOperationException if two stored entities already share the Id, before the
            // DuplicateNameException check applies.
            if (deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == newMessageRecording.Id) != null)
            {
                throw new DuplicateNameException("A message recording named " + newMessageRecording.Id + " already exists within this deployment.");
            }

            // The connection is named after the recording; StopMessageRecording falls back to the
            // recording name when no connection name is given, which finds this connection.
            var newMsgRecConnection = new ConnectionDetails()
            {
                ConnectionName = newMessageRecording.Name,
                Type = ConnectionType.MessageRecording.GetDisplayName(),
                Status = ConnectionStatus.NotDeployed,
                Parameters = new()
            };
            // All parameter values are strings: the start time is Unix seconds, and the duration
            // is stored in its original unit next to the unit name, not converted.
            newMsgRecConnection.Parameters.Add("Recording Id", newMessageRecording.Id);
            newMsgRecConnection.Parameters.Add("Recording Name", newMessageRecording.Name);
            newMsgRecConnection.Parameters.Add("Duration Time Unit", newMessageRecording.TimeUnit.ToString());
            newMsgRecConnection.Parameters.Add("Recording Start Time", newMessageRecording.StartTime.ToUnixTimeSeconds().ToString());
            newMsgRecConnection.Parameters.Add("Recording Duration (sec)", newMessageRecording.Duration.ToString());
            newMsgRecConnection.Parameters.Add("Max Recording Size (MB)", newMessageRecording.MaxRecordingSize.ToString());

            // Converts to seconds for the state-control item: 2 Hours gives 7200, 5 Minutes gives
            // 300, 2500 Milliseconds gives 2 because integer division truncates. Seconds and any
            // other unit fall to default and keep the value.
            var recDurationSecs = newMessageRecording.Duration;
            switch (newMessageRecording.TimeUnit)
            {
                case TimeIntervalUnit.Hours:
                    recDurationSecs *= 3600;
                    break;
                case TimeIntervalUnit.Minutes:
                    recDurationSecs *= 60;
                    break;
                case TimeIntervalUnit.Milliseconds:
                    recDurationSecs /= 1000;
                    break;
                default:
                    break;
            }

            // The entity keeps the raw Duration and TimeUnit; PersistenceProviderData starts empty
            // and is filled by a Persist or Stage action.
            var messageRecording = new MessageRecording
            {
                RecordingId = newMessageRecording.Id,
                Name = newMessageRecording.Name,
                Duration = newMessageRecording.Duration,
                TimeUnit = newMessageRecording.TimeUnit,
                StartTime = newMessageRecording.StartTime,
                StopTime = newMessageRecording.StopTime,
                Status = newMessageRecording.Status,
                PersistenceProviderData = string.Empty,
                MaxRecordingSize = newMessageRecording.MaxRecordingSize,
                ExportTime = newMessageRecording.ExportTime,
            };

            // The using declaration disposes the transaction when the method ends; if Commit was
            // not reached, disposing it rolls back the database work done inside it.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                // The connector receives the raw Duration in the caller's unit, not
                // recDurationSecs.
                await _messageRecordingConnectorService.Initialize(deployment.AldatorConnectionString, newMessageRecording.Duration);
                await _connectionService.AddNewConnection(deployment, newMsgRecConnection);

                // This item carries Operation Record, status Starting, the duration in seconds and
                // the user and external deployment identifiers for the connector.
                var msgRecLiveTrackerItem = new MessageRecordingStateControl()
                {
                    Operation = MessagePlayerCommand.Record,
                    Id = newMessageRecording.Id,
                    Name = newMessageRecording.Name,
                    Status = MessageRecordingStatus.Starting,
                    StartTime = newMessageRecording.StartTime.ToUnixTimeSeconds(),
                    RecordingDurationSeconds = recDurationSecs,
                    MaxRecordingSize = newMessageRecording.MaxRecordingSize,
                    UserName = userName,
                    ExtOrgId = externalDeploymentKey.ExtOrgId,
                    ExtDeploymentId = externalDeploymentKey.ExtDeploymentId,
                };
                // The recording is started before the entity is added, so the entity is saved only
                // if the connection and the start both succeed.
                await _messageRecordingConnectorService.StartMessageRecording(deployment, msgRecLiveTrackerItem);

                deployment.MessageRecordings.Add(messageRecording);

                // SaveChangesAsync runs inside the open transaction, and Commit follows it; an
                // exception in SaveChangesAsync leaves the transaction uncommitted.
                await _context.SaveChangesAsync();
                transaction.Commit();
            }
            catch (Exception e)
            {
                // Every failure in the block is logged and turned into ApplicationException; the
                // inner message is appended only when the deployment type is Development.
                var errorMsg = "Could not add a new message recording '" + newMessageRecording.Name + "'. ";
                _logger.LogError(errorMsg, e);
                if (SLHelper.DeploymentType == DeploymentType.Development)
                {
                    errorMsg += e.Message;
                }

                throw new ApplicationException(errorMsg);
            }

            // After the commit, a separate item is built from the metadata and added through
            // AddAsync, with the metadata's Status and no Operation set. It runs outside the try,
            // so a failure here propagates unchanged after the database commit.
            var newMsgRecStateControl = new MessageRecordingStateControl();
            newMsgRecStateControl.Id = newMessageRecording.Id;
            newMsgRecStateControl.Name = newMessageRecording.Name;
            newMsgRecStateControl.RecordingDurationSeconds = recDurationSecs;
            newMsgRecStateControl.StartTime = newMessageRecording.StartTime.ToUnixTimeSeconds();
            newMsgRecStateControl.Status = newMessageRecording.Status;
            newMsgRecStateControl.MaxRecordingSize = newMessageRecording.MaxRecordingSize;
            await AddAsync(deployment, newMsgRecStateControl);
        }

        /// <summary>
        /// This method is used to create a message recording Entity object only.
        /// It also checks to see if the name is already in use within the deployment.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="newMessageRecording"></param>
        /// <returns></returns>
        /// <exception cref="DuplicateNameException"></exception>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task AddNewMessageRecordingEntityOnly(string userName, ExternalDeploymentKey externalDeploymentKey, MessageRecordingMetadata newMessageRecording)
        {
            // Creates only the entity and its cache item: no connection, no transaction, no
            // connector call.
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            // Same duplicate rule as AddNewMessageRecording: matched by RecordingId, with
            // SingleOrDefault throwing if two matches already exist.
            if (deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == newMessageRecording.Id) != null)
            {
                throw new DuplicateNameException("A message recording named " + newMessageRecording.Id + " already exists within this deployment.");
            }

            var messageRecording = new MessageRecording
            {
                RecordingId = newMessageRecording.Id,
                Name = newMessageRecording.Name,
                Duration = newMessageRecording.Duration,
                TimeUnit = newMessageRecording.TimeUnit,
                StartTime = newMessageRecording.StartTime,
                StopTime = newMessageRecording.StopTime,
                Status = newMessageRecording.Status,
                PersistenceProviderData = string.Empty,
                ExportTime = newMessageRecording.ExportTime,
                MaxRecordingSize = newMessageRecording.MaxRecordingSize,
            };

            try
            {
                deployment.MessageRecordings.Add(messageRecording);
                await _context.SaveChangesAsync();
            }
            catch (Exception e)
            {
                _logger.LogError("Could not add a new message recording " + newMessageRecording.Name, e);
                // The bare throw rethrows the original exception with its stack, unlike
                // AddNewMessageRecording, which wraps failures in ApplicationException.
                throw;
            }

            var newMsgRecStateControl = new MessageRecordingStateControl();
            newMsgRecStateControl.Id = newMessageRecording.Id;
            newMsgRecStateControl.Name = newMessageRecording.Name;
            // DurationInSeconds applies the same conversion as the switch in
            // AddNewMessageRecording, for example 3 Minutes gives 180.
            newMsgRecStateControl.RecordingDurationSeconds = DurationInSeconds(newMessageRecording.Duration, newMessageRecording.TimeUnit);
            newMsgRecStateControl.StartTime = newMessageRecording.StartTime.ToUnixTimeSeconds();
            newMsgRecStateControl.Status = newMessageRecording.Status;
            newMsgRecStateControl.MaxRecordingSize = newMessageRecording.MaxRecordingSize;
            await AddAsync(deployment, newMsgRecStateControl);
        }

        /// <summary>
        /// Updates all properties of message recording based on the provided message recording details, except status.
        /// Status has to be updated through separate API. 
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="messageRecording"></param>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="EntityNotFoundException"></exception>
        public async Task UpdateMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, MessageRecordingMetadata messageRecording)
        {
            // Throws KeyNotFoundException when no entity of the deployment has this RecordingId.
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            var dbMsgRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == messageRecording.Id);
            if (dbMsgRecording == null)
            {
                throw new KeyNotFoundException($"A message recording with Id {messageRecording.Id} does not exist within this deployment.");
            }

            // Each listed field is overwritten from the metadata, Status included; RecordingId is
            // reassigned the same value it was just matched on.
            dbMsgRecording.RecordingId = messageRecording.Id;
            dbMsgRecording.Duration = messageRecording.Duration;
            dbMsgRecording.TimeUnit = messageRecording.TimeUnit;
            dbMsgRecording.Name = messageRecording.Name;
            dbMsgRecording.Status = messageRecording.Status;
            dbMsgRecording.StartTime = messageRecording.StartTime;
            dbMsgRecording.StopTime = messageRecording.StopTime;
            dbMsgRecording.ExportTime = messageRecording.ExportTime;
            // PersistenceProviderData is taken from the metadata's PersistenceProvider value,
            // replacing what Persist or Stage stored.
            dbMsgRecording.PersistenceProviderData = messageRecording.PersistenceProvider;
            dbMsgRecording.MaxRecordingSize = messageRecording.MaxRecordingSize;
            await _context.SaveChangesAsync();

            // A fresh item is built instead of reading the cached one, so only the fields set
            // below are passed to UpdateAsync.
            var newStateControlMsgRecording = new MessageRecordingStateControl();
            newStateControlMsgRecording.Id = messageRecording.Id;
            // The same conversion as DurationInSeconds, with an explicit Seconds case; for a unit
            // not listed here RecordingDurationSeconds is not assigned.
            switch (messageRecording.TimeUnit)
            {
                case TimeIntervalUnit.Hours:
                    newStateControlMsgRecording.RecordingDurationSeconds = messageRecording.Duration * 3600;
                    break;
                case TimeIntervalUnit.Minutes:
                    newStateControlMsgRecording.RecordingDurationSeconds = messageRecording.Duration * 60;
                    break;
                case TimeIntervalUnit.Seconds:
                    newStateControlMsgRecording.RecordingDurationSeconds = messageRecording.Duration;
                    break;
                case TimeIntervalUnit.Milliseconds:
                    newStateControlMsgRecording.RecordingDurationSeconds = messageRecording.Duration / 1000;
                    break;
                default:
                    break;
            }
            newStateControlMsgRecording.Name = messageRecording.Name;
            newStateControlMsgRecording.Status = messageRecording.Status;
            newStateControlMsgRecording.StartTime = messageRecording.StartTime.ToUnixTimeSeconds();
            // A null stop time is sent to the cache as 0, the convention used for StopTime in
            // every cache write in this class.
            newStateControlMsgRecording.StopTime = (messageRecording.StopTime.HasValue ? messageRecording.StopTime.Value.ToUnixTimeSeconds() : 0);
            newStateControlMsgRecording.MaxRecordingSize = messageRecording.MaxRecordingSize;
            await UpdateAsync(deployment, newStateControlMsgRecording);
        }

        /// <summary>
        /// 1. Removes physically the stream connector
        /// 2. Stops and removes physically the message recording Entity object.
        /// 3. Stops and removes corresponding from grid state control/monitoring and tracking cache. 
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="recordingId"></param>
        /// <param name="connectionName"></param>
        /// <returns></returns>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="EntityNotFoundException"></exception>
        public async Task StopMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, string recordingId, string connectionName)
        {
            // The stop time is taken at entry, before the lookup and the connection deletion, so
            // it reflects when the stop was requested.
            var stopTime = DateTimeOffset.UtcNow;
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            var messageRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);
            if (messageRecording == null)
            {
                throw new KeyNotFoundException("Cannot stop the message recording '" + recordingId + "', the message recording does not exist.");
            }

            if (string.IsNullOrEmpty(connectionName))
            {
                // With no connection name given, the recording name is used, matching the name
                // AddNewMessageRecording gave the connection.
                connectionName = messageRecording.Name;    // We assume by default that recording name is the same as connection name.
            }

            // The connection is deleted before the entity and cache are marked Stopped; if the
            // deletion throws, the recording keeps its current status.
            await _connectionService.DeleteConnection(userName, externalDeploymentKey, connectionName);     // Deletes both Stop and Delete commands are used
            await StopMessageRecording(deployment, messageRecording, stopTime);
        }

        /// <summary>
        /// Shared by the public stop and SynchronizeDatagridAsync. The entity is saved first, then
        /// the matching cache item is updated; when the cache has no item for the recording, no
        /// cache entry is created.
        /// </summary>
        private async Task StopMessageRecording(Deployment deployment, MessageRecording messageRecording, DateTimeOffset stopTime)
        {
            messageRecording.StopTime = stopTime;
            messageRecording.Status = MessageRecordingStatus.Stopped;
            await _context.SaveChangesAsync();

            // Now explicitly update the matching item in the cache also
            var msgRecStateControl = await GetAsync(deployment, messageRecording.RecordingId);
            if (msgRecStateControl != null)
            {
                // StopTime was just assigned, so HasValue is true here and the cache receives
                // stopTime as Unix seconds.
                msgRecStateControl.StopTime = (messageRecording.StopTime.HasValue ? messageRecording.StopTime.Value.ToUnixTimeSeconds() : 0);
                msgRecStateControl.Status = messageRecording.Status;
                await UpdateAsync(deployment, msgRecStateControl);
            }
        }

        /// <summary>
        /// This method is used to remove a message recording from the deployment.
        /// It also removes physically associated entity from the DB, materialized Aldator message files at HOST/SAN message recording folder,
        /// currently created message player IG and supporting internal cache.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="recordingId"></param>
        /// <returns></returns>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="KeyNotFoundException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task DeleteMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, string recordingId)
        {
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            var messageRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);
            if (messageRecording == null)
            {
                throw new KeyNotFoundException("Message recording '" + recordingId + "' does not exist");
            }

            // Starting, Started, Persisting and Staging block deletion; Preparing is not in this
            // list, so a Preparing recording passes this check.
            if (messageRecording.Status == MessageRecordingStatus.Starting
                || messageRecording.Status == MessageRecordingStatus.Started
                || messageRecording.Status == MessageRecordingStatus.Persisting
                || messageRecording.Status == MessageRecordingStatus.Staging)
            {
                var errorMsg = $"The message recording '{recordingId}' has active '{messageRecording.Status}' status and cannot be deleted now.";
                _logger.LogError(errorMsg);
                throw new ApplicationException(errorMsg);
            }

            // The player deletes the persisted files for this one Id; an empty result means
            // success, and any exception text comes back as the result.
            var resultMsg = await RunMessageRecordingPlayerCommand(messageRecording.RecordingId, MessagePlayerCommand.DeletePersistedMessageRecording, string.Empty, deployment.AldatorConnectionString);
            if (!string.IsNullOrEmpty(resultMsg))
            {
                // This exact message text is treated as a warning: the files were already absent,
                // so the entity and cache entry are still removed below.
                if (resultMsg.Contains($"The message recording {recordingId} was not found in the base message recording folder"))
                {
                    _logger.LogWarning("The '{0}' action requested by user {1} for the message recording {2} completed with warning: {3}", MessagePlayerCommand.DeletePersistedMessageRecording, userName, recordingId, resultMsg);
                    _gridLogger.LogWarning(userName, externalDeploymentKey, $"The message recording '{recordingId}' was deleted with warning: {resultMsg}");
                }
                else
                {
                    _logger.LogError("The '{0}' action requested by user {1} for the message recording {2} failed: {3}", MessagePlayerCommand.DeletePersistedMessageRecording, userName, recordingId, resultMsg);
                    // Any other error keeps the entity, saves it as Cancelled and rethrows the
                    // player's message as ApplicationException, so the cache entry is not touched.
                    messageRecording.Status = MessageRecordingStatus.Cancelled;
                    await _context.SaveChangesAsync();

                    throw new ApplicationException(resultMsg);
                }
            }

            // The entity is removed and saved before the cache entry; if SaveChangesAsync throws,
            // the cache entry remains.
            _context.Remove(messageRecording);
            await _context.SaveChangesAsync();

            // Now explicitly delete the matching item in the cache also
            await RemoveAsync(deployment, recordingId);
        }

        /// <summary>
        /// This method is used to remove all material message Recordings from the deployment.
        /// It also removes physically all collection of associated entity from the DB, deletes materialized Aldator message files at HOST/SAN message recording folders,
        /// currently created message player IG and supporting internal cache.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task DeleteAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);

            // Recordings in an active status are skipped with a warning rather than failing the
            // whole call; only the rest are candidates.
            var messageRecordingsToDelete = new List<MessageRecording>();
            foreach (var messageRecording in deployment.MessageRecordings)
            {
                if (messageRecording.Status == MessageRecordingStatus.Starting
                    || messageRecording.Status == MessageRecordingStatus.Started
                    || messageRecording.Status == MessageRecordingStatus.Persisting
                    || messageRecording.Status == MessageRecordingStatus.Staging)
                {
                    var cancelMsg = $"The message recording '{messageRecording.RecordingId}' has active '{messageRecording.Status}' status and cannot be deleted now.";
                    _logger.LogWarning(cancelMsg);
                    _gridLogger.LogWarning(userName, externalDeploymentKey, cancelMsg);
                }
                else
                {
                    messageRecordingsToDelete.Add(messageRecording);
                }
            }

            var msgRecIdsToDelete = string.Empty;
            // With no candidates, no player command runs and nothing is written.
            if (messageRecordingsToDelete.Count > 0)
            {
                var msgRecIdListToDelete = messageRecordingsToDelete.Select(item => item.RecordingId).ToList();
                // The Ids are sent as one comma-separated string, for example "r1,r3" when r2 is
                // Started and skipped.
                msgRecIdsToDelete = string.Join(",", msgRecIdListToDelete.ToArray());

                var resultMsg = await RunMessageRecordingPlayerCommand(msgRecIdsToDelete, MessagePlayerCommand.DeleteAllPersistedMessageRecordings, string.Empty, deployment.AldatorConnectionString);
                // On failure every candidate is marked Cancelled and saved, none is removed, and
                // the player's message is thrown as ApplicationException.
                if (!string.IsNullOrEmpty(resultMsg))
                {
                    _logger.LogError("Could not delete the specified message recordings (" + msgRecIdsToDelete + ") and associated message files on disk. The error: " + resultMsg);
                    foreach (var messageRecording in messageRecordingsToDelete)
                    {
                        messageRecording.Status = MessageRecordingStatus.Cancelled;
                    }

                    await _context.SaveChangesAsync();

                    throw new ApplicationException(resultMsg);
                }

                // Each cache entry is removed right away inside the loop, while the entity
                // removals are saved once after it; a failing final save leaves cache entries
                // already gone.
                foreach (var messageRecording in messageRecordingsToDelete)
                {
                    _context.Remove(messageRecording);

                    // Now explicitly delete the matching item in the cache also
                    await RemoveAsync(deployment, messageRecording.RecordingId);
                }

                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// This method is used to get a message recording details based on the message recording Id provided.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="recordingId"></param>
        /// <returns></returns>
        /// <exception cref="DeploymentException"></exception>
        public async Task<MessageRecordingDetails> GetMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, string recordingId)
        {
            // Returns null instead of throwing when the recording does not exist.
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            var messageRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);
            if (messageRecording != null)
            {
                // The entity is first brought in line with the cache item (status and later
                // times), so the details reflect the cache where one exists.
                await CheckStoreObjectAndUpdateDB(deployment, messageRecording);
                return new MessageRecordingDetails
                {
                    Id = recordingId,
                    Name = messageRecording.Name,
                    StartTime = messageRecording.StartTime,
                    StopTime = messageRecording.StopTime,
                    Status = messageRecording.Status,
                    MaxRecordingSize = messageRecording.MaxRecordingSize,
                };
            }

            return null;
        }

        /// <summary>
        /// This method returns all message recordings defined within the deployment.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="orgName"></param>
        /// <param name="deploymentName"></param>
        /// <returns></returns>
        public async Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordings(string userName, string orgName, string deploymentName)
        {
            // This overload locates the deployment by organization and deployment names; the
            // helper rejects a blank deploymentName as well as a blank userName.
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, orgName, deploymentName);
            return await GetAllMessageRecordings(deployment);
        }

        /// <summary>
        /// This method returns all message recordings defined within the deployment.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <returns></returns>
        public async Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            return await GetAllMessageRecordings(deployment);
        }

        /// <summary>
        /// Each recording is synchronized from the cache before it is mapped, which may call
        /// SaveChangesAsync once per recording; a null collection gives an empty result.
        /// </summary>
        private async Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordings(Deployment deployment)
        {
            var result = new List<MessageRecordingDetails>();
            if (deployment.MessageRecordings != null)
            {
                foreach (var msgRecording in deployment.MessageRecordings)
                {
                    await CheckStoreObjectAndUpdateDB(deployment, msgRecording);
                    var msgRec = new MessageRecordingDetails
                    {
                        Id = msgRecording.RecordingId,
                        Name = msgRecording.Name,
                        Status = msgRecording.Status,
                        StartTime = msgRecording.StartTime,
                        StopTime = msgRecording.StopTime,
                        MaxRecordingSize = msgRecording.MaxRecordingSize,
                    };
                    result.Add(msgRec);
                }
            }

            // Sorted by Id as strings in descending order, not numerically: "rec1", "rec2" and
            // "rec10" come out as "rec2", "rec10", "rec1".
            return result?.OrderByDescending(x => x.Id);
        }

        /// <summary>
        /// This method performs persist or stage action based on message recording details.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="persistenceProviderName"></param>
        /// <param name="recordingId"></param>
        /// <param name="actionName"></param>
        /// <returns></returns>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="EntityNotFoundException"></exception>
        public async Task ProcessMessageRecordingAction(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName, string recordingId, MessageRecordingAction actionName)
        {
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            // May be null: Persist rejects a missing recording, while Stage creates a placeholder
            // entity for it.
            var messageRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);

            // Only Persist and Stage are handled; any other action value returns after the
            // deployment is loaded, with no change.
            switch (actionName)
            {
                case MessageRecordingAction.Persist:
                    {
                        if (messageRecording == null)
                        {
                            throw new KeyNotFoundException("Cannot persist the message recording '" + recordingId + "', the message recording does not exist.");
                        }

                        // Persist is refused while the recording is Starting, Started, Persisting
                        // or Staging.
                        if (messageRecording.Status == MessageRecordingStatus.Starting
                            || messageRecording.Status == MessageRecordingStatus.Started
                            || messageRecording.Status == MessageRecordingStatus.Persisting
                            || messageRecording.Status == MessageRecordingStatus.Staging)
                        {
                            var errorMsg = $"Could not persist the message recording {recordingId} due to its active '{messageRecording.Status}' status.";
                            _logger.LogError(errorMsg);
                            throw new ApplicationException(errorMsg);
                        }

                        // Reset the message recording message time range first in the cache object
                        var msgRecStateControl = await GetAsync(deployment, messageRecording.RecordingId);
                        if (msgRecStateControl == null)
                        {
                            msgRecStateControl = new MessageRecordingStateControl();    // Make sure it is not null. 
                        }
                        msgRecStateControl.Id = messageRecording.RecordingId;
                        msgRecStateControl.Name = messageRecording.Name;
                        // The message time range and duration in the item are reset from the
                        // entity, with Status Persisting and Operation Persist, before the player
                        // command runs.
                        msgRecStateControl.RecordingDurationSeconds = DurationInSeconds(messageRecording.Duration, messageRecording.TimeUnit);
                        msgRecStateControl.StartTime = messageRecording.StartTime.ToUnixTimeSeconds();
                        msgRecStateControl.StopTime = (messageRecording.StopTime.HasValue ? messageRecording.StopTime.Value.ToUnixTimeSeconds() : 0);
                        msgRecStateControl.Status = MessageRecordingStatus.Persisting;
                        msgRecStateControl.Operation = MessagePlayerCommand.Persist;
                        msgRecStateControl.MaxRecordingSize = messageRecording.MaxRecordingSize;
                        await AddOrUpdateAsync(deployment, msgRecStateControl);

                        // Remove first the lock object to give player a chance to start the message rec player if not started
                        var lockMsgRecStateControl = await GetAsync(deployment, messageRecording.RecordingId + "-lock");
                        if (lockMsgRecStateControl != null)
                        {
                            await RemoveAsync(deployment, messageRecording.RecordingId + "-lock");
                        }

                        // The persistence provider name travels to the player as the command's
                        // action parameter.
                        var resultMsg = await RunMessageRecordingPlayerCommand(messageRecording.RecordingId, MessagePlayerCommand.Persist, persistenceProviderName, deployment.AldatorConnectionString);
                        // On failure the entity is saved as Cancelled and an ApplicationException
                        // is thrown; the cache item keeps the Persisting state written above.
                        if (!string.IsNullOrEmpty(resultMsg))
                        {
                            _logger.LogError("The '{0}' action requested by user {1} for the message recording {2} failed: {3}", actionName, userName, recordingId, resultMsg);
                            messageRecording.Status = MessageRecordingStatus.Cancelled;
                            await _context.SaveChangesAsync();

                            throw new ApplicationException(resultMsg);
                        }

                        // On success the export time, the provider name and Persisting are saved;
                        // later states reach the database from the cache through
                        // GetMessageRecordingOperationStatus or CheckStoreObjectAndUpdateDB.
                        messageRecording.ExportTime = DateTimeOffset.UtcNow;
                        messageRecording.PersistenceProviderData = persistenceProviderName;   // connection string to store message recording
                        messageRecording.Status = MessageRecordingStatus.Persisting;
                        await _context.SaveChangesAsync();
                        break;
                    }
                case MessageRecordingAction.Stage:
                    {
                        // For a recording not yet known, Staging stands as the previous status;
                        // the failure path below removes the new entity instead of restoring it.
                        var previousStatus = messageRecording != null ? messageRecording.Status : MessageRecordingStatus.Staging;
                        if (messageRecording == null)
                        {
                            // The placeholder holds only the Id, the provider name and Staging;
                            // name, times and duration are filled from the cache after the command
                            // if the player reports them.
                            var newMsgRecording = new MessageRecording
                            {
                                RecordingId = recordingId,
                                PersistenceProviderData = persistenceProviderName,  // connection string to get message recording
                                Status = MessageRecordingStatus.Staging,
                            };
                            deployment.MessageRecordings.Add(newMsgRecording);
                        }
                        else
                        {
                            // An existing recording in an active status cannot be staged; the
                            // check runs before anything is saved.
                            if (messageRecording.Status == MessageRecordingStatus.Starting
                                || messageRecording.Status == MessageRecordingStatus.Started
                                || messageRecording.Status == MessageRecordingStatus.Persisting
                                || messageRecording.Status == MessageRecordingStatus.Staging)
                            {
                                var errorMsg = $"Cannot stage the message recording {recordingId} due to its active '{messageRecording.Status}' status.";
                                _logger.LogError(errorMsg);
                                throw new ApplicationException(errorMsg);
                            }

                            messageRecording.Status = MessageRecordingStatus.Staging;
                        }

                        // The Staging state is saved before the command, so the failure branch
                        // below must undo it explicitly.
                        await _context.SaveChangesAsync();

                        // Update the analytics object to count down the current message pages
                        var msgRecStateControl = new MessageRecordingStateControl
                        {
                            Id = recordingId,
                            Status = MessageRecordingStatus.Staging,
                            Operation = MessagePlayerCommand.Stage,
                            MaxRecordingSize = 1024,
                        };
                        await AddOrUpdateAsync(deployment, msgRecStateControl);  // To confirm & register in IG Tracker
                        var resultMsg = await RunMessageRecordingPlayerCommand(recordingId, MessagePlayerCommand.Stage, persistenceProviderName, deployment.AldatorConnectionString);
                        if (!string.IsNullOrEmpty(resultMsg))
                        {
                            // msgToDelete is the placeholder added above when no entity existed
                            // before this call; for an existing entity the previous status is
                            // restored instead.
                            var msgToDelete = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);

                            if (messageRecording == null)
                            {
                                _context.Remove(msgToDelete);
                            }
                            else
                            {
                                messageRecording.Status = previousStatus;
                            }
                            await _context.SaveChangesAsync();

                            // The cache entry is removed in both failure branches before the
                            // player's message is thrown.
                            await RemoveAsync(deployment, msgRecStateControl.Id);

                            _logger.LogError("The '{0}' action requested by user {1} for the message recording {2} failed: {3}", actionName, userName, recordingId, resultMsg);
                            throw new ApplicationException(resultMsg);
                        }

                        // retrieve actual message recording status from the state control object (cache) after message recording player service is started and it reads message recording details.
                        var updatedStateControlItem = await GetAsync(deployment, recordingId);
                        if (updatedStateControlItem != null)
                        {
                            var msgToUpdate = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);
                            if (msgToUpdate != null)
                            {
                                msgToUpdate.Status = updatedStateControlItem.Status;
                                msgToUpdate.Name = updatedStateControlItem.Name;
                                if (updatedStateControlItem.Status == MessageRecordingStatus.Staged)
                                {
                                    // Cache times are Unix seconds, turned back into
                                    // DateTimeOffset values, with the duration stored as Seconds
                                    // so TimeUnit and Duration stay consistent.
                                    msgToUpdate.StartTime = DateTimeOffset.FromUnixTimeSeconds(updatedStateControlItem.StartTime);
                                    msgToUpdate.StopTime = DateTimeOffset.FromUnixTimeSeconds(updatedStateControlItem.StopTime);
                                    msgToUpdate.TimeUnit = TimeIntervalUnit.Seconds;
                                    msgToUpdate.Duration = updatedStateControlItem.RecordingDurationSeconds;
                                }
                            }

                            await _context.SaveChangesAsync();
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// This SL method is used to persist all message recordings in one shot.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="persistenceProviderName"></param>
        /// <returns></returns>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task PersistAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName)
        {
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            var messageRecordings = new List<MessageRecording>();
            var msgRecIdsToProcess = string.Empty;
            // Same partition as DeleteAllMessageRecordings: active recordings are skipped with
            // warnings to both loggers.
            foreach (var messageRecording in deployment.MessageRecordings)
            {
                if (messageRecording.Status == MessageRecordingStatus.Starting
                    || messageRecording.Status == MessageRecordingStatus.Started
                    || messageRecording.Status == MessageRecordingStatus.Persisting
                    || messageRecording.Status == MessageRecordingStatus.Staging)
                {
                    var cancelMsg = $"Cannot not persist the message recording '{messageRecording.RecordingId}' as part of the 'persist all' command due to its active '{messageRecording.Status}' status.";
                    _logger.LogWarning(cancelMsg);
                    _gridLogger.LogWarning(userName, externalDeploymentKey, cancelMsg);
                }
                else
                {
                    messageRecordings.Add(messageRecording);
                }
            }

            if (messageRecordings.Count > 0)
            {
                var msgRecIdListToProcess = messageRecordings.Select(item => item.RecordingId).ToList();
                // All candidate Ids are joined with commas for the one PersistAll command.
                msgRecIdsToProcess = string.Join(",", msgRecIdListToProcess.ToArray());

                // Update the analytics object to count down the current message pages
                foreach (var messageRecording in messageRecordings)
                {
                    // These entity edits stay in memory and are saved only after the command
                    // succeeds.
                    messageRecording.ExportTime = DateTimeOffset.UtcNow;
                    messageRecording.PersistenceProviderData = persistenceProviderName;   // connection string to store message recording
                    messageRecording.Status = MessageRecordingStatus.Persisting;
                    // The cached item is reused when present and reset from the entity, with
                    // Status Persisting and Operation PersistAll.
                    var msgRecStateControl = await GetAsync(deployment, messageRecording.RecordingId);
                    if (msgRecStateControl == null)
                    {
                        msgRecStateControl = new MessageRecordingStateControl();  // Not null object, instance underneath is to reset message range, as all messages would be exported from scratch. 
                    }
                    msgRecStateControl.Id = messageRecording.RecordingId;
                    msgRecStateControl.Name = messageRecording.Name;
                    msgRecStateControl.RecordingDurationSeconds = DurationInSeconds(messageRecording.Duration, messageRecording.TimeUnit);
                    msgRecStateControl.StartTime = messageRecording.StartTime.ToUnixTimeSeconds();
                    msgRecStateControl.StopTime = (messageRecording.StopTime.HasValue ? messageRecording.StopTime.Value.ToUnixTimeSeconds() : 0);
                    msgRecStateControl.Status = messageRecording.Status;
                    msgRecStateControl.Operation = MessagePlayerCommand.PersistAll;
                    msgRecStateControl.MaxRecordingSize = messageRecording.MaxRecordingSize;
                    await AddOrUpdateAsync(deployment, msgRecStateControl);

                    // Remove first the lock object to give player a chance to start the message rec player if not started
                    var lockMsgRecStateControl = await GetAsync(deployment, messageRecording.RecordingId + "-lock");
                    if (lockMsgRecStateControl != null)
                    {
                        await RemoveAsync(deployment, messageRecording.RecordingId + "-lock");
                    }
                }

                var commandId = MessagePlayerCommand.PersistAll;
                var resultMsg = await RunMessageRecordingPlayerCommand(msgRecIdsToProcess, commandId, persistenceProviderName, deployment.AldatorConnectionString);
                // On failure the exception is thrown before SaveChangesAsync, while the cache
                // items written in the loop keep their Persisting state.
                if (!string.IsNullOrEmpty(resultMsg))
                {
                    _logger.LogError("The '{0}' action requested by user {1} for the message recordings {2} failed: {3}", commandId.ToString(), userName, msgRecIdsToProcess, resultMsg);
                    throw new ApplicationException(resultMsg);
                }

                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// This SL method is used to stage all persisted message recordings.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="persistenceProviderName"></param>
        /// <param name="persistedMessageRecordingService"></param>
        /// <returns></returns>
        /// <exception cref="DeploymentException"></exception>
        /// <exception cref="OrganizationException"></exception>
        /// <exception cref="UserNameFilterException"></exception>
        /// <exception cref="ApplicationException"></exception>
        public async Task StageAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName, IPersistedMessageRecordingService persistedMessageRecordingService)
        {
            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);

            var msgRecordingsToSkip = new List<string>();
            // The list comes from persistence storage through another service, which receives this
            // instance and false as arguments.
            var persistedMsgRecordings = await persistedMessageRecordingService.GetAllMessageRecordingsFromPersistenceStorage(userName, externalDeploymentKey, this, persistenceProviderName, false);
            // With no persisted recordings, nothing is changed and no command is sent.
            if ((persistedMsgRecordings != null) && (persistedMsgRecordings.Count() > 0))
            {
                foreach (var msgRec in persistedMsgRecordings)
                {
                    var recId = msgRec.Id;
                    var entityMsgRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recId);
                    if (entityMsgRecording == null)
                    {
                        // A recording found only in storage becomes a new Staging entity with name
                        // and times from storage and no duration.
                        var newMsgRecording = new MessageRecording
                        {
                            RecordingId = msgRec.Id,
                            Name = msgRec.Name,
                            StartTime = msgRec.StartTime,
                            StopTime = msgRec.StopTime,
                            Status = MessageRecordingStatus.Staging,
                        };
                        deployment.MessageRecordings.Add(newMsgRecording);
                    }
                    else
                    {
                        // Active recordings are skipped and remembered, so they get no cache item
                        // and are left out of the Id list.
                        if (entityMsgRecording.Status == MessageRecordingStatus.Starting
                            || entityMsgRecording.Status == MessageRecordingStatus.Started
                            || entityMsgRecording.Status == MessageRecordingStatus.Persisting
                            || entityMsgRecording.Status == MessageRecordingStatus.Staging)
                        {
                            var cancelMsg = $"Cannot not stage the message recording '{entityMsgRecording.RecordingId}' as part of the 'stage all' command due to its has active '{entityMsgRecording.Status}' status.";
                            _logger.LogWarning(cancelMsg);
                            _gridLogger.LogWarning(userName, externalDeploymentKey, cancelMsg);
                            msgRecordingsToSkip.Add(entityMsgRecording.RecordingId);
                        }
                        else
                        {
                            // A non-active existing recording takes its times from storage and
                            // becomes Staging; its name and duration are kept.
                            entityMsgRecording.StartTime = msgRec.StartTime;
                            entityMsgRecording.StopTime = msgRec.StopTime;
                            entityMsgRecording.Status = MessageRecordingStatus.Staging;
                        }
                    }

                    // Cache items are written only for recordings not skipped, with Operation
                    // StageAll; RecordingDurationSeconds is not set here.
                    if (!msgRecordingsToSkip.Contains(recId))
                    {
                        // Update the analytics object to count down the current message pages
                        var msgRecStateControl = await GetAsync(deployment, msgRec.Id);
                        if (msgRecStateControl == null)
                        {
                            msgRecStateControl = new MessageRecordingStateControl();  // To make sure it is not null!
                        }
                        msgRecStateControl.Id = msgRec.Id;
                        msgRecStateControl.Name = msgRec.Name;
                        msgRecStateControl.StartTime = msgRec.StartTime.ToUnixTimeSeconds();
                        msgRecStateControl.StopTime = (msgRec.StopTime.HasValue ? msgRec.StopTime.Value.ToUnixTimeSeconds() : 0);
                        msgRecStateControl.Status = MessageRecordingStatus.Staging;
                        msgRecStateControl.Operation = MessagePlayerCommand.StageAll;
                        await AddOrUpdateAsync(deployment, msgRecStateControl);  // To confirm the tracking registration
                    }
                }

                // Skipped Ids are filtered out: storage a, b, c with b Persisting yields "a,c". If
                // every recording is skipped, the command is still sent with an empty string.
                var msgRecIdListToProcess = persistedMsgRecordings.Select(item => item.Id).ToList();
                if (msgRecordingsToSkip.Count > 0)
                {
                    msgRecIdListToProcess = msgRecIdListToProcess.Where(x => !msgRecordingsToSkip.Contains(x)).ToList();
                }
                var msgRecIdsToProcess = string.Join(",", msgRecIdListToProcess.ToArray());

                // Synchronize and start the message recording player command - Message player and related components 
                var commandId = MessagePlayerCommand.StageAll;
                var resultMsg = await RunMessageRecordingPlayerCommand(msgRecIdsToProcess, commandId, persistenceProviderName, deployment.AldatorConnectionString);
                // A failure throws before SaveChangesAsync, so new entities and status edits from
                // the loop are not saved, while the cache items written above remain.
                if (!string.IsNullOrEmpty(resultMsg))
                {
                    _logger.LogError("Could not stage files for all specified message recordings (" + msgRecIdsToProcess + "). The error: " + resultMsg);
                    throw new ApplicationException(resultMsg);
                }

                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// This SL method returns current status of the message recording based on its Id.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="recordingId"></param>
        /// <returns></returns>
        public async Task<MessageRecordingOperationStatus> GetMessageRecordingOperationStatus(
            string userName,
            ExternalDeploymentKey externalDeploymentKey,
            string recordingId)
        {
            // Returned unchanged when the deployment lookup yields null.
            var msgRecOpStatus = new MessageRecordingOperationStatus();

            var deployment = GetDeploymentWithMessageRecordingEntities(userName, externalDeploymentKey);
            if (deployment != null)
            {
                var dbMsgRecording = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == recordingId);
                if (dbMsgRecording == null)
                {
                    throw new KeyNotFoundException("The message recording '" + recordingId + "' does not exist");
                }

                // The cache item, when present, is the source for the answer and also overwrites
                // the stored entity below.
                var msgRecObject = await GetAsync(deployment, recordingId);
                if (msgRecObject != null)
                {
                    msgRecOpStatus.Id = msgRecObject.Id;
                    msgRecOpStatus.Status = msgRecObject.Status;
                    msgRecOpStatus.Operation = msgRecObject.Operation;
                    msgRecOpStatus.Name = msgRecObject.Name;

                    if (msgRecObject.HostLevelProgress != null)
                    {
                        // Progress is the lowest host percentage, starting from 100: hosts at 40,
                        // 75 and a null entry give 40; only null entries give 100; an empty map
                        // gives 0.
                        var minPercentValue = 100;
                        if ((msgRecObject.HostLevelProgress != null) && (msgRecObject.HostLevelProgress.Count > 0))
                        {
                            foreach (var item in msgRecObject.HostLevelProgress)
                            {
                                // The lifted comparison is false for a null entry, so hosts
                                // without progress data do not lower the minimum.
                                if (item.Value?.HostProgressPercent < minPercentValue)
                                {
                                    minPercentValue = item.Value.HostProgressPercent;
                                }
                            }
                        }
                        else
                        {
                            minPercentValue = 0;
                        }

                        msgRecOpStatus.ProgressPercent = minPercentValue;
                    }
                    else
                    {
                        msgRecOpStatus.ProgressPercent = 0;
                    }

                    // The entity status always follows the cache; only a Staged status also copies
                    // times, name and a duration in Seconds.
                    dbMsgRecording.Status = msgRecObject.Status;
                    if (msgRecObject.Status == MessageRecordingStatus.Staged)
                    {
                        dbMsgRecording.StartTime = DateTimeOffset.FromUnixTimeSeconds(msgRecObject.StartTime);
                        dbMsgRecording.StopTime = DateTimeOffset.FromUnixTimeSeconds(msgRecObject.StopTime);
                        dbMsgRecording.Name = msgRecObject.Name;
                        dbMsgRecording.TimeUnit = TimeIntervalUnit.Seconds;
                        dbMsgRecording.Duration = msgRecObject.RecordingDurationSeconds;
                    }

                    // The lock entry is removed only once the recording is Persisted, as the
                    // comment below explains.
                    if (msgRecObject.Status == MessageRecordingStatus.Persisted)
                    {
                        // Remove the lock only when message recording is persisted. Need to keep it when preparing as it could be resumed
                        var lockMsgRecStateControl = await GetAsync(deployment, recordingId + "-lock");
                        if (lockMsgRecStateControl != null)
                        {
                            await RemoveAsync(deployment, recordingId + "-lock");
                        }
                    }

                    // The stored stop time only moves forward, and only when it already has a
                    // value: a stored 100 and a cached 250 give 250, while a null stored value
                    // stays null.
                    if (dbMsgRecording.StopTime != null)
                    {
                        if (dbMsgRecording.StopTime.Value.ToUnixTimeSeconds() < msgRecObject.StopTime)
                        {
                            dbMsgRecording.StopTime = DateTimeOffset.FromUnixTimeSeconds(msgRecObject.StopTime);
                        }
                    }

                    // Saved whenever a cache item exists, even if no field changed.
                    await _context.SaveChangesAsync();
                }
                else
                {
                    // Without a cache item the answer comes from the entity, with zero progress
                    // and NoActiveCommand, and nothing is saved.
                    msgRecOpStatus.Id = dbMsgRecording.RecordingId;
                    msgRecOpStatus.Status = dbMsgRecording.Status;
                    msgRecOpStatus.Name = dbMsgRecording.Name;
                    msgRecOpStatus.ProgressPercent = 0;
                    msgRecOpStatus.Operation = MessagePlayerCommand.NoActiveCommand;
                }
            }

            return msgRecOpStatus;
        }

        /// <summary>
        /// The provider type must match "SQLite" or "SQL Server" exactly (case-sensitive); the same
        /// text is returned. Other types, and a provider name that resolves to nothing, raise
        /// ApplicationException.
        /// </summary>
        public string GetRegisteredPersistencyProviderType(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName)
        {
            var providerType = string.Empty;
            var registeredProvider = _persistenceProviderService.GetProviderByName(userName, externalDeploymentKey, persistenceProviderName);
            if (registeredProvider != null)
            {
                switch (registeredProvider.Type)
                {
                    case "SQLite":
                        providerType = "SQLite";
                        break;
                    case "SQL Server":
                        providerType = "SQL Server";
                        break;
                    default:                   
                        throw new ApplicationException($"The persistence provider '{persistenceProviderName}' has a type {registeredProvider.Type}, which is not currently supported by message persistence protocol.");
                }
            }
            else
            {
                throw new ApplicationException("The persistence provider '" + persistenceProviderName + "' is not found among registered providers.");
            }

            return providerType;
        }

        /// <summary>
        /// This method is used to verify if Deployment already contains some connection reference within entity 
        /// collection that is known by datagrid or state control.  
        /// </summary>
        /// <param name="deployment"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public async Task SynchronizeDatagridAsync(Deployment deployment)
        {
            // Validates the deployment and its connection string before touching any recording.
            if (deployment == null)
            {
                throw new ArgumentNullException(nameof(deployment));
            }

            if (string.IsNullOrWhiteSpace(deployment.AldatorConnectionString))
            {
                throw new ArgumentException("Deployment's AldaTor connection string has not been configured.");
            }

            // Iterates the already loaded MessageRecordings collection; this method does not load
            // it. Unlike the delete and persist guards, Preparing counts as active here, and each
            // active recording is stopped with its own saves.
            foreach (var conn in deployment.MessageRecordings)
            {
                switch (conn.Status)
                {
                    case MessageRecordingStatus.Starting:
                    case MessageRecordingStatus.Started:
                    case MessageRecordingStatus.Preparing:
                    case MessageRecordingStatus.Persisting:
                    case MessageRecordingStatus.Staging:
                        _logger.LogInformation($"Change active status '{conn.Status}' to default 'Stopped' for msg rec {conn.RecordingId}");
                        await StopMessageRecording(deployment, conn, DateTimeOffset.UtcNow);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This method is used to get final decision in order to stop or keep Message Recording Player IG alive.
        /// The decesion is impact by current status of the message recording live objects.
        /// </summary>
        /// <param name="connectionString"></param>
        protected async Task<bool> CanWeStopMsgRecPlayerIG(string connectionString)
        {
            // Starts as true, so a null or empty item list allows the player IG to stop.
            var readyToStop = true;
            var msgRecStateControlItems = await GetAllAsync(connectionString);
            if (msgRecStateControlItems != null)
            {
                foreach (var cntrItem in msgRecStateControlItems)
                {
                    // Only Started, Persisting and Staging keep the IG alive; Starting and
                    // Preparing do not.
                    if (cntrItem.Status == MessageRecordingStatus.Started
                        || cntrItem.Status == MessageRecordingStatus.Persisting
                        || cntrItem.Status == MessageRecordingStatus.Staging)
                    {
                        readyToStop = false;
                        break;
                    }
                }
            }

            return readyToStop;
        }

        /// <summary>
        /// Shared lookup pattern for the three helpers: reject a blank user name, fetch the
        /// deployment through a DeploymentService over _context, load the collections that the
        /// caller needs, then register for IG tracking if not yet done.
        /// </summary>
        private Deployment GetDeploymentWithMessageRecordingEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException($"{nameof(userName)} cannot be blank", nameof(userName));
            }

            var service = new DeploymentService(_context);
            var deployment = service.GetDeploymentEntity(userName, externalDeploymentKey);

            // The collection is loaded explicitly so that deployment.MessageRecordings is
            // populated for the SingleOrDefault lookups and loops in the callers.
            _context.Entry(deployment).Collection(d => d.MessageRecordings).Load();

            // Start IG Lifecycle tracking
            if (!_isIGTrackingRegistered)
            {
                // The helper is synchronous, so registration is awaited by blocking here; failures
                // are already logged inside the call and do not stop the lookup.
                RegisterForLifeCycleTracking(deployment.AldatorConnectionString).GetAwaiter().GetResult();
            }

            return deployment;
        }

        /// <summary>
        /// Besides userName, deploymentName must be non-blank; orgName is passed on unchecked.
        /// </summary>
        private Deployment GetDeploymentWithMessageRecordingEntities(string userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException($"{nameof(userName)} cannot be blank", nameof(userName));
            }

            if (string.IsNullOrEmpty(deploymentName))
            {
                throw new ArgumentException($"{nameof(deploymentName)} cannot be blank", nameof(deploymentName));
            }

            var service = new DeploymentService(_context);
            var deployment = service.GetDeploymentEntity(userName, orgName, deploymentName);

            _context.Entry(deployment).Collection(d => d.MessageRecordings).Load();

            // Start IG Lifecycle tracking
            if (!_isIGTrackingRegistered)
            {
                RegisterForLifeCycleTracking(deployment.AldatorConnectionString).GetAwaiter().GetResult();
            }

            return deployment;
        }

        private Deployment GetDeploymentWithMsgAndConnEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException($"{nameof(userName)} cannot be blank", nameof(userName));
            }

            var service = new DeploymentService(_context);
            var deployment = service.GetDeploymentEntity(userName, externalDeploymentKey);

            _context.Entry(deployment).Collection(d => d.MessageRecordings).Load();
            // Connections are loaded as well, for AddNewMessageRecording, which adds a connection
            // to this deployment.
            _context.Entry(deployment).Collection(d => d.Connections).Load();

            // Start IG Lifecycle tracking
            if (!_isIGTrackingRegistered)
            {
                RegisterForLifeCycleTracking(deployment.AldatorConnectionString).GetAwaiter().GetResult();
            }

            return deployment;
        }

        private async Task AddOrUpdateMsgRecPlayerIgTrackingObject(Deployment deployment, string igName)
        {
            _logger.LogInformation("Add or Update the live tracker object associated with the '" + igName + "'");
            // The tracker item records the IG name and the current local time with its offset as
            // its last activity.
            var msgRecPlayerIgTrackerItem = new IGLiveTracker()
            {
                IGName = igName,
                LastActivityTime = DateTimeOffset.Now,
            };

            await _igTracker.AddOrUpdateAsync(deployment, msgRecPlayerIgTrackerItem);
        }

        /// <summary>
        /// This method is used to sync DB entity message recordings collection
        /// with state control stored in remote datagrid.
        /// </summary>
        /// <param name="deployment"></param>
        /// <param name="messageRecording"></param>
        /// <returns></returns>
        private async Task CheckStoreObjectAndUpdateDB(Deployment deployment, MessageRecording messageRecording)
        {
            // Copies cache state into the entity: start and stop times only when the cached value
            // is later, status whenever it differs. A null stored stop time counts as 0, so a
            // cached 500 replaces it and a cached 0 does not.
            var msgRecStoreObj = await GetAsync(deployment, messageRecording.RecordingId);
            if (msgRecStoreObj != null)
            {
                var needSave = false;
                if (messageRecording.StartTime.ToUnixTimeSeconds() < msgRecStoreObj.StartTime)
                {
                    messageRecording.StartTime = DateTimeOffset.FromUnixTimeSeconds(msgRecStoreObj.StartTime);
                    needSave = true;
                }

                if ((messageRecording.StopTime.HasValue ? messageRecording.StopTime.Value.ToUnixTimeSeconds() : 0) < msgRecStoreObj.StopTime)
                {
                    messageRecording.StopTime = DateTimeOffset.FromUnixTimeSeconds(msgRecStoreObj.StopTime);
                    needSave = true;
                }

                if (messageRecording.Status != msgRecStoreObj.Status)
                {
                    messageRecording.Status = msgRecStoreObj.Status;
                    needSave = true;
                }

                // SaveChangesAsync runs only if a field actually changed.
                if (needSave)
                {
                    await _context.SaveChangesAsync();
                }
            }
        }

        private async Task<string> RunMessageRecordingPlayerCommand(string recordingId, MessagePlayerCommand commandId, string commandActionParameter, string aldatorConnectionString)
        {
            string resultMessage = string.Empty;
            // A new grid connection is opened from the deployment's connection string on each
            // command.
            var aldatorGridConnection = GridConnection.Connect(aldatorConnectionString);
            try
            {
                // Dispatches on the command; any command not listed falls to default and returns
                // an empty result, which callers read as success.
                switch (commandId)
                {
                    case MessagePlayerCommand.Forward:
                    case MessagePlayerCommand.Persist:
                    case MessagePlayerCommand.Stage:
                    case MessagePlayerCommand.PersistAll:
                    case MessagePlayerCommand.StageAll:
                    case MessagePlayerCommand.DeletePersistedMessageRecording:
                    case MessagePlayerCommand.DeleteAllPersistedMessageRecordings:
                        {
                            // recordingId may be a comma-separated Id list for the bulk commands;
                            // commandActionParameter carries the provider name or is empty.
                            await Aldator.MessageRecording.Client.ServiceManager.StartMessageRecordingPlayerAndProcessCommand(recordingId, commandId, commandActionParameter, aldatorGridConnection, null);
                            break;
                        }
                    // Stop, Pause and Resume act on the player as a whole and ignore recordingId
                    // and the action parameter.
                    case MessagePlayerCommand.Stop:
                        {
                            Aldator.MessageRecording.Client.ServiceManager.StopMessageRecordingPlayer(aldatorGridConnection, null);
                            break;
                        }
                    case MessagePlayerCommand.Pause:
                        {
                            Aldator.MessageRecording.Client.ServiceManager.PauseMessageRecordingPlayer(aldatorGridConnection, null);
                            break;
                        }
                    case MessagePlayerCommand.Resume:
                        {
                            Aldator.MessageRecording.Client.ServiceManager.ResumeMessageRecordingPlayer(aldatorGridConnection, null);
                            break;
                        }
                    // The four helper calls below return strings that are discarded here, so only
                    // an exception changes resultMessage.
                    case MessagePlayerCommand.GetPersistedMessageRecording:
                        {
                            await GetPersistedMessageRecording(recordingId, commandActionParameter, aldatorGridConnection);
                            break;
                        }
                    case MessagePlayerCommand.GetAllPersistedMessageRecordings:
                        {
                            await GetAllPersistedMessageRecordings(commandActionParameter, aldatorGridConnection);
                            break;
                        }
                    case MessagePlayerCommand.DeleteSpecifiedMessageRecordings:
                        {
                            await DeletePersistedMessageRecording(recordingId, commandActionParameter, aldatorGridConnection);
                            break;
                        }
                    case MessagePlayerCommand.DeleteAllMessageRecordings:
                        {
                            await DeleteAllPersistedMessageRecordings(commandActionParameter, aldatorGridConnection);
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // The full exception text is logged, while only e.Message is returned; callers
                // treat any non-empty result as a failure or, for delete, check it for the "not
                // found" text.
                var sb = new System.Text.StringBuilder();
                e.WriteTo(sb);

                var msg = $"Detected the following error/warning while processing message recording command {commandId}: {sb.ToString()}";
                _logger.LogError(msg);

                resultMessage = e.Message;
            }

            return resultMessage;
        }

        /// <summary>
        /// Logs a start and a completion message and returns an empty string; the conn and
        /// commandParameter arguments are not read.
        /// </summary>
        private async Task<string> GetPersistedMessageRecording(string recordingId, string commandParameter, GridConnection conn)
        {
            _logger.LogInformation("The 'Get Message Recording Metadata From Persistence Storage' command is called.");

            _logger.LogInformation("The 'Get Message Recording Metadata From Persistence Storage' command is completed.");

            return "";
        }

        /// <summary>
        /// Same pattern: two log lines and an empty result, with the optional logger argument not
        /// read.
        /// </summary>
        private async Task<string> GetAllPersistedMessageRecordings(string commandParameter, GridConnection conn, ILogger logger = null)
        {
            _logger.LogInformation("The 'Get Message Recording Metadata From Persistence Storage' command is called.");

            var resultMessage = string.Empty;

            _logger.LogInformation("The 'Get Message Recording Metadata From Persistence Storage' command is completed.");

            return resultMessage;
        }

        /// <summary>
        /// Same pattern for a single recording delete: logs twice and returns an empty string.
        /// </summary>
        private async Task<string> DeletePersistedMessageRecording(string recordingId, string commandParameter, GridConnection conn)
        {
            _logger.LogInformation("The 'Delete Message Recording From Persistence Storage' command is called.");

            var resultMessage = string.Empty;

            _logger.LogInformation("The 'Delete Message Recording From Persistence Storage' command is completed.");

            return resultMessage;
        }

        /// <summary>
        /// Same pattern for deleting all recordings: logs twice and returns an empty string.
        /// </summary>
        private async Task<string> DeleteAllPersistedMessageRecordings(string commandParameter, GridConnection conn, ILogger logger = null)
        {
            _logger.LogInformation("The 'Delete All Message Recordings From Persistence Storage' command is called.");

            var resultMessage = string.Empty;

            _logger.LogInformation("The 'Delete All Message Recordings From Persistence Storage' command is completed.");

            return resultMessage;
        }

        /// <summary>
        /// Converts with integer arithmetic: 2 Hours gives 7200, 90 Minutes gives 5400, 1500
        /// Milliseconds gives 1, 999 Milliseconds gives 0; Seconds and any other unit return the
        /// value unchanged.
        /// </summary>
        private static int DurationInSeconds(int duration, TimeIntervalUnit timeUnit) => timeUnit switch
        {
            TimeIntervalUnit.Hours => duration * 3600,
            TimeIntervalUnit.Minutes => duration * 60,
            TimeIntervalUnit.Milliseconds => duration / 1000,
            _ => duration
        };
    }
}
