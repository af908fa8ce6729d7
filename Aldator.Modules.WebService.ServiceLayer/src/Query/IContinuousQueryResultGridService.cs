namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    /// <summary>
    /// Keeps the continuous query results of a deployment in the grid.
    /// </summary>
    public interface IContinuousQueryResultGridService : IDeploymentCrudService<QueryResult>
    {
    }
}
