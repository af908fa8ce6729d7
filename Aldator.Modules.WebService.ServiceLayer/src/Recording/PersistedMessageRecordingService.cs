using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Connectors.Common;
using Aldator.Connectors.Common.MessageRecording;
using Aldator.MessageRecording.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System.Text;

namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    /// <summary>
    /// The replay capabilities of this module are produced entirely by reading from persistency storage. 
    /// So it can be said that this module depends on a hard coded underlying provider sub-module (for the get all, get info, stream replay, etc), similar to a DBMS component.
    /// The dependency chain for this module can be summarized as below:
    /// 
    /// {PersistedMessageRecordingService}                         Which has a DependsOn clause and Provides itself the data persistency part behind MessageSimulator Module
    ///    v  
    /// ({MessageRecordingService | DataExporterModule} - alternative underlying providers)    
    ///    v
    /// {Streaming.DigitalTwin.LoadTwinsFromFile}
    ///    v
    /// {IoTConnectorWorkerService}
    /// </summary>
    public class PersistedMessageRecordingService : DeploymentCrudService<MessageRecordingMetadata>, IPersistedMessageRecordingService
    {
        private readonly DataContext _context;
        private readonly DeploymentService _deploymentService;
        private readonly ILogger<MessageRecordingService> _logger;

        public PersistedMessageRecordingService(DataContext dataContext, DeploymentService deploymentService, ILogger<MessageRecordingService> logger) : base(deploymentService)
        {
            _context = dataContext;
            _deploymentService = deploymentService;
            _logger = logger;
        }

        protected override string CacheName => "__aldator_persisted_msg_recordings";

        protected override string GetKeyForItem(MessageRecordingMetadata item)
        {
            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return item.Id;
        }

        protected override Cache<string, MessageRecordingMetadata> BuildCache(GridConnection gridConnection, string cacheName)
        {
            var cache = new CacheBuilder<string, MessageRecordingMetadata>(cacheName, gridConnection).SetSerialization(
                CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<MessageRecordingMetadata>).Build();
            _logger.LogInformation("[MessageRecordingService] Building the cache with CamelCaseJsonSerialization serializer.");
            return cache;
        }

        public async Task<MessageRecordingDetails> GetMessageRecordingFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService, string persistenceProviderName, string recordingId)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);
            MessageRecordingDetails? msgRecordingDetails = null;

            // the metadata content DTO is read by the persistency module from a cache, normally
            var msgRecMetadata = await GetAsync(deployment, recordingId);
            if (msgRecMetadata is null)
            {
                // make a command call to stage the recording onto Aldator memory, so the replay can happen later
                var error = await RunPersistingMessageRecordingPlayerCommand(recordingId, MessagePlayerCommand.StagedMessageRecordingGetAllMessages, persistenceProviderName, deployment.AldatorConnectionString);
                if (!string.IsNullOrEmpty(error))
                {
                    _logger.LogError("Could not retrieve persisted message recording " + recordingId + ". The error: " + error);
                    throw new ApplicationException(error);
                }

                // now retrieve the metadata just staged
                msgRecMetadata = await GetAsync(deployment, recordingId);
            }

            if (msgRecMetadata is not null)
            {
                msgRecordingDetails = new MessageRecordingDetails
                {
                    Id = recordingId,
                    Name = msgRecMetadata.Name,
                    StartTime = msgRecMetadata.StartTime,
                    StopTime = msgRecMetadata.StopTime,
                    Status = msgRecMetadata.Status,
                    MaxRecordingSize = msgRecMetadata.MaxRecordingSize
                };
            }

            return msgRecordingDetails!;
        }

        public async Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordingsFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService, string persistenceProviderName, bool checkStatusOfStagedRecordings)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);
            List<MessageRecordingDetails> result = new List<MessageRecordingDetails>();

            var error = await RunPersistingMessageRecordingPlayerCommand("stubbing-not-used-here", MessagePlayerCommand.EnumerateRetainedRecordings, persistenceProviderName, deployment.AldatorConnectionString);
            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogError("Could not retrieve all persisted message recordings. The error: " + error);
                throw new ApplicationException(error);
            }

            var msgRecMetadataList = await GetAllAsync(deployment);

            MessageRecordingStatus msgRecStatus = MessageRecordingStatus.Unused;
            Dictionary<string, MessageRecordingStatus>? stagedRecStatusLookupStorage = null!;
            if (checkStatusOfStagedRecordings == true)
            {
                var stagedMsgRecordings = await messageRecordingService.GetAllMessageRecordings(userName, externalDeploymentKey);
                var stagedList = stagedMsgRecordings.ToList();

                // I am recreating part of the business logic of the MessageRecordingService
                stagedRecStatusLookupStorage = stagedMsgRecordings.ToDictionary(x => x.Id, x => x.Status);
            }

            foreach (var msgRecMetadata in msgRecMetadataList)
            {
                msgRecStatus = msgRecMetadata.Status;

                // this provider is compatible with the MessageRecordingService provider module so the status processing must follow the same, for consistency of subsequent web app state handling
                if (checkStatusOfStagedRecordings == true)
                {
                    MessageRecordingStatus status;
                    if (stagedRecStatusLookupStorage is not null && stagedRecStatusLookupStorage.TryGetValue(msgRecMetadata.Id, out status) == true)
                    {
                        if (status == MessageRecordingStatus.Preparing || status == MessageRecordingStatus.Completed)
                        {
                            msgRecStatus = status;
                        }
                    }
                }

                result.Add(new MessageRecordingDetails
                {
                    Id = msgRecMetadata.Id,
                    Name = msgRecMetadata.Name,
                    StartTime = msgRecMetadata.StartTime,
                    StopTime = msgRecMetadata.StopTime,
                    Status = msgRecStatus,
                    MaxRecordingSize = msgRecMetadata.MaxRecordingSize
                });
            }

            return result?.OrderByDescending(x => x.Id)!;
        }

        /// <summary>
        /// Delete the staged recording and its metadata (but not @ the data exporter module, who remains the explicit ownership of the recordings data). The staged/staging recording metadata has been duplicated to our Service layer persistency storage, so our own intention to delete it will not impact the original repository
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        /// <param name="messageRecordingService"></param>
        /// <param name="persistenceProviderName"></param>
        /// <param name="recordingId"></param>
        /// <returns></returns>
        public async Task DeleteMessageRecordingFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService, string persistenceProviderName, string recordingId)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);

            var error = await RunPersistingMessageRecordingPlayerCommand(recordingId, MessagePlayerCommand.DeleteStagedMessageRecording, persistenceProviderName, deployment.AldatorConnectionString);
            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogError("Could not delete persisted message recording " + recordingId + ". The error: " + error);
                throw new ApplicationException(error);
            }

            await RemoveAsync(deployment, recordingId);

            // if this is a staged recording remove it from the cache of available staged recordings
            await UpdateMessageRecordingStatus(userName, externalDeploymentKey, deployment, messageRecordingService, recordingId, MessageRecordingStatus.Deleted);
        }

        public async Task DeleteAllMessageRecordingFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService, string persistenceProviderName)
        {
            var deployment = GetDeploymentEntity(userName, externalDeploymentKey);

            // must ensure that the persistence provider implements the recordings query service at all
            var persistencyProviderCatalogId = messageRecordingService.GetRegisteredPersistencyProviderType(userName, externalDeploymentKey, persistenceProviderName);
            var persistencyProviderCatalogName = persistencyProviderCatalogId.ToString();
        }

        private async Task UpdateMessageRecordingStatus(string userName, ExternalDeploymentKey externalDeploymentKey, Deployment deployment, IMessageRecordingService messageRecordingService, string recordingId, MessageRecordingStatus status)
        {
            // if this is a staged recording remove it from the cache of available staged recordings
            var stagedMsgRecording = await messageRecordingService.GetMessageRecording(userName, externalDeploymentKey, recordingId);

            if (stagedMsgRecording is not null)
            {
                stagedMsgRecording.Status = status;

                MessageRecordingStateControl? stagedMsgRecordingParams = null;
                var recordingRepositoryCacheAsService = messageRecordingService as DeploymentCrudService<MessageRecordingStateControl>;
                if(recordingRepositoryCacheAsService is not null)
                {
                    stagedMsgRecordingParams = await recordingRepositoryCacheAsService.GetAsync(deployment, recordingId);
                }

                var msgRecMetadata = new MessageRecordingMetadata
                {
                    Id = stagedMsgRecording.Id,
                    Name = stagedMsgRecording.Name,
                    StartTime = stagedMsgRecording.StartTime,
                    StopTime = stagedMsgRecording.StopTime,
                    Status = stagedMsgRecording.Status,
                    PersistenceProvider = string.Empty,
                    MaxRecordingSize = stagedMsgRecording.MaxRecordingSize,
                    Duration = stagedMsgRecordingParams is not null ? stagedMsgRecordingParams.RecordingDurationSeconds : (int)((stagedMsgRecording.StopTime.HasValue ? stagedMsgRecording.StopTime.Value - stagedMsgRecording.StartTime : TimeSpan.Zero).TotalSeconds),
                    TimeUnit = TimeIntervalUnit.Each
                };

                await messageRecordingService.UpdateMessageRecording(userName, externalDeploymentKey!, msgRecMetadata);
            }
        }

        private async Task<string> RunPersistingMessageRecordingPlayerCommand(string recordingId, MessagePlayerCommand commandId, string commandActionParameter, string aldatorConnectionString)
        {
            string resultMessage = String.Empty;
            var gridConnection = GridConnection.Connect(aldatorConnectionString);  
            try
            {
                switch (commandId)
                {
                    case MessagePlayerCommand.EnumerateRetainedRecordings:
                    {
                        await ServiceManager.StartMessageRecordingPlayerAndProcessCommand(recordingId, commandId, commandActionParameter, gridConnection);
                        break;
                    }
                    case MessagePlayerCommand.StagedMessageRecordingGetAllMessages:
                    case MessagePlayerCommand.DeleteStagedMessageRecording:
                    {
                        await ServiceManager.StartMessageRecordingPlayerAndProcessCommand(recordingId, commandId, commandActionParameter, gridConnection);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                ex.WriteTo(sb);

                resultMessage = $"Detected the following error/warning while processing message recording command {commandId}: {sb.ToString()}";
                _logger.LogError(resultMessage);

                // see if any specific cases must be handled
                if (string.Compare(ex.Message, "The AldaTor service is not yet ready to perform this operation.", true) == 0)
                {
                    var commandName = commandId.GetDisplayName();
                    resultMessage = "Unable to complete the '" + commandName + "' operation: " + ex.Message;
                    return resultMessage;
                }

                resultMessage = ex.Message;
            }

            return resultMessage;
        }

        private Deployment GetDeploymentEntity(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException($"{nameof(userName)} cannot be blank", nameof(userName));
            }

            var deploymentService = new DeploymentService(_context);
            return deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
        }
    }
}
