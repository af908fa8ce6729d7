namespace Aldator.Modules.WebService.ServiceLayer.ConnectionStatistics
{
    /// <summary>
    /// Keeps the connection statistics of a deployment in the grid.
    /// </summary>
    public interface IConnectionStatisticsService : IDeploymentCrudService<DataLayer.GridModels.ConnectionStatistics>
    {
    }
}
