/*
 * Operation result that also reports whether a restart is needed.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public sealed class DatabaseSetupCompletionResult : DatabaseOperationResult
{
    public bool RestartRequired { get; init; }
}
