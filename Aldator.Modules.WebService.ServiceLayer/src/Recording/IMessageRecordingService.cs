/*
 * Declares the contract for managing message recordings of a deployment, together with two enums
 * for the actions and result codes the recording API exchanges. Each operation is scoped by a user
 * name and a deployment key. Recordings can be added, updated, stopped, deleted and read, and can
 * be persisted or staged through a named persistence provider. Staging receives the companion
 * persisted-recording service as an argument, so the two services are linked per call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Aldator.Connectors.Common.MessageRecording;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    public interface IMessageRecordingService
    {
        Task RegisterForLifeCycleTracking(string connectionString);
        Task AddNewMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, MessageRecordingMetadata newMessageRecording);

        Task AddNewMessageRecordingEntityOnly(string userName, ExternalDeploymentKey externalDeploymentKey,
            MessageRecordingMetadata newMessageRecording);

        Task UpdateMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, MessageRecordingMetadata messageRecording);

        Task StopMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, string recordingId, string connectionName);

        Task DeleteMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, string recordingId);
        Task DeleteAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey);
        Task<MessageRecordingDetails> GetMessageRecording(string userName, ExternalDeploymentKey externalDeploymentKey, string recordingId);
        /// <summary>
        /// This overload finds the deployment by organization and deployment names.
        /// SynchronizeDatagridAsync takes the Deployment entity. Every other member takes an
        /// ExternalDeploymentKey.
        /// </summary>
        Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordings(string userName, string orgName, string deploymentName);
        Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey);

        Task ProcessMessageRecordingAction(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName, string recordingId,
            MessageRecordingAction actionName);

        Task PersistAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName);

        /// <summary>
        /// Takes the persisted-recording service as an argument. That interface's methods in turn
        /// take an IMessageRecordingService, so the two contracts depend on each other only through
        /// parameters.
        /// </summary>
        Task StageAllMessageRecordings(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName, IPersistedMessageRecordingService persistedMessageRecordingService);

        Task<MessageRecordingOperationStatus> GetMessageRecordingOperationStatus(string userName, ExternalDeploymentKey externalDeploymentKey,
            string recordingId);

        /// <summary>
        /// This is the only synchronous member. It returns the provider type, as a string, for the
        /// named persistence provider.
        /// </summary>
        string GetRegisteredPersistencyProviderType(string userName, ExternalDeploymentKey externalDeploymentKey, string persistenceProviderName);

        /// <summary>
        /// Unlike the twin service's version, this returns a plain Task with no modules.
        /// </summary>
        Task SynchronizeDatagridAsync(Deployment deployment);
    }

    /// <summary>
    /// StringEnumConverter makes Json.NET write and read this enum by its EnumMember name. A client
    /// therefore sends "Stage" rather than Stage's implicit value of 1.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageRecordingAction
    {
        [EnumMember(Value = "Persist")] 
        Persist = 0,
        [EnumMember(Value = "Stage")] 
        Stage,
    }

    /// <summary>
    /// This enum has no StringEnumConverter, so by default Json.NET writes it as its integer value.
    /// The explicit numbers keep each code stable.
    /// </summary>
    public enum MessageRecordingActionReturnCode
    {
        CommandCompletedSuccessfully = 0,
        MessagePlayerUnexpectedFailure = 1,
        MessagePlayerCommandFailedDueToMissingRecId = 2,
        StartMessagePlayerFailed = 3,
        StopMessagePlayerFailed = 4,
        PauseMessagePlayerFailed = 5,
        ResumeMessagePlayerFailed = 6,
        MessagePlayerPersistActionFailed = 7,
        MessagePlayerStageActionFailed = 8,
        MessagePlayerUnsupportedCommand = 9,

        /// <summary>
        /// Codes 10 to 12 report failures to read or delete persisted recordings.
        /// </summary>
        FailedToRetrievePersistedMessageRecording = 10,
        FailedToRetrieveAllPersistedMessageRecordings = 11,
        FailedToDeleteSpecifiedMessageRecording = 12,

        /// <summary>
        /// Codes 13 to 16 report connector start, stop, enable and disable failures.
        /// </summary>
        StartConnectorFailed = 13,
        StopConnectorFailed = 14,
        EnableConnectorFailed = 15,
        DisableConnectorFailed = 16,

        /// <summary>
        /// UnknownCommand is set apart at 255, which leaves 17 to 254 unassigned.
        /// </summary>
        UnknownCommand = 255
    }
}
