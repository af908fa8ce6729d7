/*
 * Maps each MessageRecordingActionReturnCode value to a fixed user-facing message, and keeps those
 * messages as public string constants that callers can also reference directly. ToExitString is
 * the only mapping: a switch returns the constant for the given code. Any code without its own
 * case falls back to the "Unknown command." text. Because the members are const, C# copies their
 * text into each calling assembly when that assembly is compiled. The last group holds internal
 * messages and an assembly file name that the switch never returns.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    /// <summary>
    /// A static class, so ToExitString can be called as an extension method on a return code value.
    /// </summary>
    public static class MessageRecordingActionReturnCodeExtension
    {
        // generic codes
        public const string CommandCompletedSuccessfully = "Command completed successfully.";

        // recording connector codes
        public const string StartConnectorFailed = "Failed to start message recording. ";
        /// <summary>
        /// Text changed here reaches callers of ToExitString at once, but callers in other
        /// assemblies that reference the constant by name keep the old text until they are
        /// recompiled.
        /// </summary>
        public const string StopConnectorFailed = "Stopping the connector failed; please try again. If the problem persists, please contact support.";
        public const string EnableConnectorFailed = "Enabling the connector failed; please try again.If the problem persists, please contact support.";
        public const string DisableConnectorFailed = "Disabling the connector failed; please try again.If the problem persists, please contact support.";

        // message player client commands/ops related codes
        public const string MessagePlayerUnexpectedFailure = "Unexpected error while processing the message recording operation.";
        public const string MessagePlayerCommandFailedDueToMissingRecId = "The message recording related operation failed due to a missing recording Id.";
        public const string StartMessagePlayerFailed = "Failed to start the message recording player process/IG.";
        public const string StopMessagePlayerFailed = "Failed to stop the message recording player process/IG.";
        public const string PauseMessagePlayerFailed = "Failed to pause an active operation by the message recording player process/IG.";
        public const string ResumeMessagePlayerFailed = "Failed to resume a paused operation by the message recording player process/IG.";
        public const string MessagePlayerPersistActionFailed = "The Persist message recording operation completed with error/warning.";
        public const string MessagePlayerStageActionFailed = "The Stage message recording operation failed.";
        public const string MessagePlayerUnsupportedCommand = "The message recording player received request for unsupported operation.";
        public const string FailedToRetrievePersistedMessageRecording = "Failed to retrieved a previously persisted message recording.";
        public const string FailedToRetrieveAllPersistedMessageRecordings = "Failed to retrieved all previously persisted message recordings.";
        public const string FailedToDeleteSpecifiedMessageRecording = "Failed to delete a specified message recording.";

        // other internal use messages
        public const string OperationNameParameterForActionHandlerIsMissing = "The required action handler operation token is missing in the supplied action's parameter list.";
        /// <summary>
        /// ToExitString returns no constant from this group onward except
        /// UnknownActionHandlerCommand, so a caller can get these texts only by naming them.
        /// </summary>
        public const string FailedToValidateCommandParser = "Failed to validate the specified agent service parser";

        public const string UnspecifiedError = "Unspecified error occurred";
        public const string FailedToParseCommand = "";

        /// <summary>
        /// ToExitString returns this text both for the explicit UnknownCommand code and for every
        /// code that has no case of its own.
        /// </summary>
        public const string UnknownActionHandlerCommand = "Unknown command.";

        /// <summary>
        /// This is a file name, not a message, and it is kept in the same constant table.
        /// </summary>
        public const string DigitalTwinCoreDoNetAssemblyName = "AldaTor.Streaming.DigitalTwin.Core.dll";

        /// <summary>
        /// Returns the constant whose name matches the code, except UnknownCommand, which maps to
        /// UnknownActionHandlerCommand. Every path returns a non-null constant, so callers need no
        /// null check.
        /// </summary>
        public static string ToExitString(this MessageRecordingActionReturnCode code)
        {
            switch (code)
            {
                // Success is in the same table as the failures, so a caller can turn any result
                // into text without first checking whether the result succeeded.
                case MessageRecordingActionReturnCode.CommandCompletedSuccessfully:
                    return CommandCompletedSuccessfully;
                case MessageRecordingActionReturnCode.StartConnectorFailed:
                    return StartConnectorFailed;
                case MessageRecordingActionReturnCode.StopConnectorFailed:
                    return StopConnectorFailed;
                case MessageRecordingActionReturnCode.EnableConnectorFailed:
                    return EnableConnectorFailed;
                case MessageRecordingActionReturnCode.DisableConnectorFailed:
                    return DisableConnectorFailed;
                case MessageRecordingActionReturnCode.MessagePlayerUnexpectedFailure:
                    return MessagePlayerUnexpectedFailure;
                case MessageRecordingActionReturnCode.MessagePlayerCommandFailedDueToMissingRecId:
                    return MessagePlayerCommandFailedDueToMissingRecId;
                case MessageRecordingActionReturnCode.StartMessagePlayerFailed:
                    return StartMessagePlayerFailed;
                case MessageRecordingActionReturnCode.StopMessagePlayerFailed:
                    return StopMessagePlayerFailed;
                case MessageRecordingActionReturnCode.PauseMessagePlayerFailed:
                    return PauseMessagePlayerFailed;
                case MessageRecordingActionReturnCode.ResumeMessagePlayerFailed:
                    return ResumeMessagePlayerFailed;
                case MessageRecordingActionReturnCode.MessagePlayerPersistActionFailed:
                    return MessagePlayerPersistActionFailed;
                case MessageRecordingActionReturnCode.MessagePlayerStageActionFailed:
                    return MessagePlayerStageActionFailed;
                case MessageRecordingActionReturnCode.MessagePlayerUnsupportedCommand:
                    return MessagePlayerUnsupportedCommand;
                case MessageRecordingActionReturnCode.FailedToRetrievePersistedMessageRecording:
                    return FailedToRetrievePersistedMessageRecording;
                case MessageRecordingActionReturnCode.FailedToRetrieveAllPersistedMessageRecordings:
                    return FailedToRetrieveAllPersistedMessageRecordings;
                case MessageRecordingActionReturnCode.FailedToDeleteSpecifiedMessageRecording:
                    return FailedToDeleteSpecifiedMessageRecording;
                // This case returns the same text as the default branch below.
                case MessageRecordingActionReturnCode.UnknownCommand:
                    return UnknownActionHandlerCommand;
                // Reached by any value with no case, including an integer cast to the enum that
                // matches no case. Such a value yields "Unknown command." instead of an exception.
                default:
                    return UnknownActionHandlerCommand;
            }
        }
    }
}
