/*
 * Hands out an IModuleInstanceService chosen by a model name.
 */
namespace Aldator.Modules.WebService.ServiceLayer.ModuleInstance;

public interface IModuleInstanceServiceFactory
{
    IModuleInstanceService GetService(string modelName);
}
