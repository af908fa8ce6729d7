/*
 * Declares how message recordings held by a named persistence provider are read and deleted, one
 * at a time or all together, for a user and a deployment key. Each method also takes an
 * IMessageRecordingService, so storage operations receive the live recording service through the
 * call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    public interface IPersistedMessageRecordingService
    {
        /// <summary>
        /// The boolean flag controls whether staged recordings have their status checked while the
        /// list is built.
        /// </summary>
        Task<IEnumerable<MessageRecordingDetails>> GetAllMessageRecordingsFromPersistenceStorage(
            string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService,
            string persistenceProviderName, bool checkStatusOfStagedRecordings);

        Task<MessageRecordingDetails> GetMessageRecordingFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey,
            IMessageRecordingService messageRecordingService,
            string persistenceProviderName, string recordingId);

        Task DeleteMessageRecordingFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService,
            string persistenceProviderName, string recordingId);

        Task DeleteAllMessageRecordingFromPersistenceStorage(string userName, ExternalDeploymentKey externalDeploymentKey, IMessageRecordingService messageRecordingService,
            string persistenceProviderName);
    }
}
