namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    /// <summary>
    /// Keeps the continuous query specifications of a deployment in the grid.
    /// </summary>
    public interface IContinuousQueryGridService : IDeploymentCrudService<QuerySpec>
    {
    }
}
