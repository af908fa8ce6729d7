/*
 * Declares CRUD over MessageRecordingStateControl objects per deployment. It adds initialization
 * with a connection string and a recording duration in seconds, starting a recording for a
 * deployment, and starting a recording connector by id with a size limit in megabytes.
 */
using Aldator.Connectors.Common.MessageRecording;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Recording;

public interface IMessageRecordingConnectorService : IDeploymentCrudService<MessageRecordingStateControl>
{
    Task Initialize(string connectionString, int msgRecDurationSeconds);
    Task StartMessageRecording(DataLayer.EfClasses.Deployment deployment,
        MessageRecordingStateControl msgRecControlObject);

    Task<MessageRecordingCommandResult> StartMessageRecordingConnector(string connectorId,
        string recordingId,
        string recordingName,
        int maxRecordingSizeMB);
}
