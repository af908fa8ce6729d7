/*
 * Extends the generic deployment CRUD contract for SimulationStateControl with simulation calls
 * keyed by user id and deployment key. These calls read parameters, run a command with short
 * parameters that returns a string, and read status.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Simulation
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    public interface ISimulationService : IDeploymentCrudService<SimulationStateControl>
    {
        Task<SimulationParameters> GetSimulationParameters(string userId, ExternalDeploymentKey deploymentKey);
        Task<string> ProcessSimulationCommand(string userId, ExternalDeploymentKey deploymentKey, SimulationCommand command, SimulationShortParameters simulationParams);
        /// <summary>
        /// Status takes the Deployment entity in addition to the key.
        /// </summary>
        Task<SimulationStatus> GetSimulationStatus(string userId, ExternalDeploymentKey deploymentKey, Deployment deployment);
    }
}
