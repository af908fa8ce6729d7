/*
 * State of a database configuration record: in use, being changed, written before a server was
 * chosen, or marking an error that an administrator has to resolve.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration;

public enum DatabaseConfigurationStatus
{
    Normal,
    ChangeInProgress,
    WaitingForServer,
    Error
}
