using Aldator.Modules.Abstractions;

namespace Aldator.Modules.WebService.ServiceLayer.GridLogging;

/// <summary>
/// Logging to a deployment's grid log from synchronous callers: the grid write is not awaited, so its failure never fails the caller.
/// </summary>
public static class GridLoggerExtensions
{
    public static void LogInformation(this IGridLogger gridLogger, string userName, ExternalDeploymentKey externalDeploymentKey, string message, string category = "system")
        => _ = gridLogger.LogAsync(userName, externalDeploymentKey, AlertSeverity.Info, message, category);

    public static void LogWarning(this IGridLogger gridLogger, string userName, ExternalDeploymentKey externalDeploymentKey, string message, string category = "system")
        => _ = gridLogger.LogAsync(userName, externalDeploymentKey, AlertSeverity.Warning, message, category);

    public static void LogError(this IGridLogger gridLogger, string userName, ExternalDeploymentKey externalDeploymentKey, string message, string category = "system")
        => _ = gridLogger.LogAsync(userName, externalDeploymentKey, AlertSeverity.Error, message, category);
}
