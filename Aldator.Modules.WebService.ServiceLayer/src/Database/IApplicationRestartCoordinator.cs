/*
 * Restart reasons, and the contract to request a restart and query whether one is pending and why;
 * DBConfigPollingService requests DatabaseConfigurationChanged.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    public enum ApplicationRestartReason
    {
        DatabaseProviderChanged,
        DatabaseConfigurationChanged,
        AdministrativeRequest
    }

    public interface IApplicationRestartCoordinator
    {
        bool IsRestartPending { get; }

        ApplicationRestartReason? RestartReason { get; }

        void RequestRestart(ApplicationRestartReason reason);
    }
}
