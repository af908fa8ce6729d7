namespace Aldator.Modules.WebService.ServiceLayer.ModuleInstance;

/// <summary>
/// Reads and writes the instances of one model in the grid.
/// </summary>
public interface IModuleInstanceService : IDeploymentCrudService<DataLayer.GridModels.ModuleInstance>
{
}
