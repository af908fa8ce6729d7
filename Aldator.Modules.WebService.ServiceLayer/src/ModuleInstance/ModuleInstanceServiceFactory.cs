/*
 * Hands out a ModuleInstanceService for a module name, passing along the DeploymentService it was
 * given. The schema and query services are stored but are not passed to the services it creates.
 */
using System;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.ModuleSchema;
using Aldator.Modules.WebService.ServiceLayer.Query;


namespace Aldator.Modules.WebService.ServiceLayer.ModuleInstance
{
  public class ModuleInstanceServiceFactory : IModuleInstanceServiceFactory
  {
      readonly DeploymentService _deploymentService;

      readonly IModuleSchemaService _moduleSchemaService;

      readonly IQueryService _queryService;

      public ModuleInstanceServiceFactory(DeploymentService deploymentService, IModuleSchemaService moduleSchemaService, IQueryService queryService)
      {
        _deploymentService = deploymentService;
        _moduleSchemaService = moduleSchemaService;
        _queryService = queryService;
      }

    public IModuleInstanceService GetService(string moduleName)
    {
      // A null or empty name is rejected before any service is made. Whitespace-only names pass
      // this check.
      if(string.IsNullOrEmpty(moduleName))
      {
        throw new ArgumentException("moduleName cannot be blank", nameof(moduleName));
      }

      // A fresh service object is returned on every call, even for the same name; nothing is
      // cached here.
      return new ModuleInstanceService(moduleName, _deploymentService);
    }
  }
}
