namespace Aldator.Modules.WebService.ServiceLayer.QueryHistoricalData
{
    /// <summary>
    /// Keeps the historical query results of a deployment in the grid.
    /// </summary>
    public interface IQueryHistoricalDataService : IDeploymentCrudService<Query.QueryHistoricalDataResult>
    {
    }
}
