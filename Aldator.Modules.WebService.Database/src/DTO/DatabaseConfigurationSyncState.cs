/*
 * What a synchronization between the local configuration and the grid record did.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public enum DatabaseConfigurationSyncState
{
    InSync,
    NoChange,
    InProgress,
    Committed,
    RefusedToSwitch,
    ConfigurationMissing,
    UpdatedAldaTorStore,
    LocalStoreUpdate,
    LocalConfigurationUpdatedRestartRequired,
    MarkedAsUnrecoverable
}
