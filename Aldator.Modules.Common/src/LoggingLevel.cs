/*
 * Severity values of grid log messages (ServerLogMessage.Severity).
 */
namespace Aldator.Modules.Common;

public static class LoggingLevel
{
    public const byte LOG_ERROR = 3;
}
