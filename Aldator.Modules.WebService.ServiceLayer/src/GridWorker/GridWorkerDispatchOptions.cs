namespace Aldator.Modules.WebService.ServiceLayer.GridWorker;

/// <summary>
/// Options of the grid worker dispatch, bound from the "AgentService" configuration section.
/// No setting of that section is read yet.
/// </summary>
public class GridWorkerDispatchOptions
{
}
