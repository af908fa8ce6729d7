/*
 * Holds the outcome of a message recording command as a success flag, display text and return
 * code, each set once by the constructor.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    public class MessageRecordingCommandResult
    {
        /// <summary>
        /// Code defaults to CommandCompletedSuccessfully even when result is false.
        /// </summary>
        public MessageRecordingCommandResult(bool result, string displayMessage, MessageRecordingActionReturnCode code = MessageRecordingActionReturnCode.CommandCompletedSuccessfully)
        {
            Result = result;
            DisplayMessage = displayMessage;
            Code = code;
        }

        public bool Result { get; private set; }
        public string DisplayMessage { get; private set;  }
        public MessageRecordingActionReturnCode Code { get; private set; }
    }
}
