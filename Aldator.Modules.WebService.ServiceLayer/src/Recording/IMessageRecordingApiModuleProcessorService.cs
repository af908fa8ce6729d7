/*
 * Declares one operation: run a message player command with a parameter against a recording id,
 * returning a string result.
 */
using Aldator.Connectors.Common.MessageRecording;

namespace Aldator.Modules.WebService.ServiceLayer.Recording;

public interface IMessageRecordingApiModuleProcessorService
{
    Task<string> RunMsgRecordingCommandAsSMIAsync(string recordingId, MessagePlayerCommand playerCommand,
        string commandParameter);
}
