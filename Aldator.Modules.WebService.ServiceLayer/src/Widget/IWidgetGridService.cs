namespace Aldator.Modules.WebService.ServiceLayer.Widget
{
    /// <summary>
    /// Keeps the widget definitions of a deployment in the grid.
    /// </summary>
    public interface IWidgetGridService : IDeploymentCrudService<WidgetDetails>
    {
    }
}
