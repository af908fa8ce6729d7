/*
 * Reads module and connection statistics for a deployment, either singly or all at once, and
 * controls how they are collected. The reads take a user ID and an ExternalDeploymentKey. Clearing
 * results and starting or stopping server PMI take a Deployment entity instead, so those callers
 * must already hold the entity. The start and stop calls come in matched pairs for modules and for
 * connectors.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.GridModels;

namespace Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats;

using ConnectionStatistics = Aldator.Modules.WebService.DataLayer.GridModels.ConnectionStatistics;

public interface IModuleOrConnectionStatsService
{
    Task<ModuleStatistics> GetModuleStatisticsAsync(string userId, ExternalDeploymentKey deploymentKey, string moduleName);
    Task<ConnectionStatistics> GetConnectionStatisticsAsync(string userId, ExternalDeploymentKey deploymentKey, string connectionName);
    Task<IEnumerable<ModuleStatistics>> GetAllModuleStatisticsAsync(string userId, ExternalDeploymentKey deploymentKey);
    Task<IEnumerable<ConnectionStatistics>> GetAllConnectionStatisticsAsync(string userId, ExternalDeploymentKey deploymentKey);
    /// <summary>
    /// Clearing works on one named module or connection at a time, and there is no call that clears
    /// everything.
    /// </summary>
    Task ClearModuleStatsResultsAsync(DataLayer.EfClasses.Deployment deployment, string moduleName);
    Task ClearConnectionStatsResultsAsync(DataLayer.EfClasses.Deployment deployment, string connectionName);
    Task StartServerPMIForModuleStatsAsync(DataLayer.EfClasses.Deployment deployment, string moduleName);
    Task StopServerPMIForModuleStatsAsync(DataLayer.EfClasses.Deployment deployment, string moduleName);
    Task StartServerPMIForConnectorStatsAsync(DataLayer.EfClasses.Deployment deployment, string connectionName);
    Task StopServerPMIForConnectorStatsAsync(DataLayer.EfClasses.Deployment deployment, string connectionName);
    /// <summary>
    /// This is the only synchronous member, and it returns nothing.
    /// </summary>
    void ResetAldatorConnection(string userId, ExternalDeploymentKey deploymentKey);
}
