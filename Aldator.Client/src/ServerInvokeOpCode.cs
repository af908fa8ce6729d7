using System.ComponentModel;

namespace Aldator.Client
{
    /// <summary>
    /// Server invoke operation code.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum ServerInvokeOpCode
    {
        /// <summary>
        /// Sent when invoking Grid.DataAccess.AddLogEntry.
        /// </summary>
        AddLogEntry = 1,

        /// <summary>
        /// Sent when invoking Grid.DataAccess.GetLogEntries.
        /// </summary>
        GetLogEntries = 2,

        /// <summary>
        /// Sent when invoking Grid.RestApi.AddTwinMessage.
        /// </summary>
        AddRestConnectorTwinMessage = 3,

        /// <summary>
        /// Sent when invoking Grid.RestApi.GetTwinMessages.
        /// </summary>
        GetRestConnectorTwinMessages = 4,

        /// <summary>
        /// Sent when invoking Grid.RestApi.AcknowledgeReceivedTwinMessages.
        /// </summary>
        AcknowledgeReceivedTwinMessages = 5,
    }
}
