namespace Aldator.Modules.WebService.ServiceLayer.WidgetData
{
    /// <summary>
    /// Keeps the widget data of a deployment in the grid.
    /// </summary>
    public interface IWidgetDataService : IDeploymentCrudService<DataLayer.GridModels.WidgetData>
    {
    }
}
