namespace Aldator.Modules.WebService.ServiceLayer.SystemStatistics
{
    /// <summary>
    /// Keeps the system statistics of a deployment in the grid.
    /// </summary>
    public interface ISystemStatisticsService : IDeploymentCrudService<DataLayer.GridModels.SystemStatistics>
    {
    }
}
