/*
 * Stand-in for the maker's message recording client (Aldator.MessageRecording.Client). The real one
 * starts the message recording connector and the message player as invocation grid workers; those
 * workers are not part of this build, so every call fails with NotSupportedException, which the
 * web service reports as a failed recording or player command.
 */
using Aldator.Client;
using Aldator.Connectors.Common;
using Aldator.Connectors.Common.MessageRecording;
using Microsoft.Extensions.Logging;

namespace Aldator.MessageRecording.Client;

public static class ServiceManager
{
    private const string NotAvailable = "The message recording workers are not part of this build.";

    public static Task StartMessageRecordingConnector(string connectorId, string recordingId, string recordingName, long startTime, TimeSpan duration,
        int maxRecordingSizeMB, GridConnection conn, InitialConnectorState initialState, ILogger logger)
        => throw new NotSupportedException(NotAvailable);

    public static Task StartMessageRecordingPlayerAndProcessCommand(string recordingId, MessagePlayerCommand command, string commandActionParameter,
        GridConnection conn, ILogger logger = null)
        => throw new NotSupportedException(NotAvailable);

    public static void StopMessageRecordingPlayer(GridConnection conn, ILogger logger) => throw new NotSupportedException(NotAvailable);

    public static void PauseMessageRecordingPlayer(GridConnection conn, ILogger logger) => throw new NotSupportedException(NotAvailable);

    public static void ResumeMessageRecordingPlayer(GridConnection conn, ILogger logger) => throw new NotSupportedException(NotAvailable);
}
