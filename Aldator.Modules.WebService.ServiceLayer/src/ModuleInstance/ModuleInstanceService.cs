/*
 * Serves the stored instances of one named module: the module name given at construction is also
 * the name of the grid cache the base class works against. Each item's cache key is the
 * case-insensitive "id" property of its Module object. The cache is built with event-info-header
 * JSON serialization.
 */
using System;
using Newtonsoft.Json.Linq;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.ModuleInstance
{
  public class ModuleInstanceService : DeploymentCrudService<Aldator.Modules.WebService.DataLayer.GridModels.ModuleInstance>, IModuleInstanceService
  {
    public ModuleInstanceService(string moduleName, DeploymentService deploymentService) : base(deploymentService)
    {
      _moduleName = moduleName;
    }

    /// <summary>
    /// The module name doubles as the cache name, so each module's instances live in their own
    /// cache.
    /// </summary>
    protected override string CacheName => _moduleName;

    readonly string _moduleName;

    protected override string GetKeyForItem(Aldator.Modules.WebService.DataLayer.GridModels.ModuleInstance item)
    {
      if (item == null)
      {
        throw new ArgumentNullException(nameof(item));
      }

      // GetValue with OrdinalIgnoreCase matches "id", "Id" or "ID". When no such property exists,
      // id is null and the key returned is null.
      var id = item.Module.GetValue("id", StringComparison.OrdinalIgnoreCase);
      return id?.Value<string>();
    }

    protected override Cache<string, Aldator.Modules.WebService.DataLayer.GridModels.ModuleInstance> BuildCache(GridConnection gridConnection, string cacheName)
    {
      return new CacheBuilder<string, Aldator.Modules.WebService.DataLayer.GridModels.ModuleInstance>(cacheName, gridConnection)
        .SetSerialization(SLHelper.JsonSerializeWithEventInfoHeader, SLHelper.JsonDeserializeWithEventInfoHeader)
        .Build();
    }
  }
}
