namespace Aldator.Modules.WebService.ServiceLayer.WidgetHistoricalData
{
    /// <summary>
    /// Keeps the historical widget data of a deployment in the grid.
    /// </summary>
    public interface IWidgetHistoricalDataService : IDeploymentCrudService<DataLayer.GridModels.WidgetHistoricalData>
    {
    }
}
