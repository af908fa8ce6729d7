/*
 * Sync outcome whose restart flag is computed from State and not stored.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public sealed class DatabaseConfigurationSyncResult
{
    public required DatabaseConfigurationSyncState State { get; init; }

    /// <summary>
    /// True only for LocalConfigurationUpdatedRestartRequired; every other state reports no
    /// restart.
    /// </summary>
    public bool RestartRequired =>
        State == DatabaseConfigurationSyncState.LocalConfigurationUpdatedRestartRequired;

    public string? Message { get; init; }
}
