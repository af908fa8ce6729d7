/*
 * Re-synchronizes one deployment's components with the data grid, for a user and an external
 * deployment key. It looks up the deployment id, loads the deployment with its related collections
 * into the shared DataContext, and then passes that entity to the module, connection, widget and
 * query services in turn. Those services are resolved from a fresh DI scope. A running stage name
 * is kept so that any failure is logged and rethrown with the step that was under way.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Connection;
using Aldator.Modules.WebService.ServiceLayer.Module;
using Aldator.Modules.WebService.ServiceLayer.Query;
using Aldator.Modules.WebService.ServiceLayer.Widget;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Deployment
{
    public partial class DeploymentAdministrationService : IDeploymentAdministrationService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ILogger<DeploymentAdministrationService> _logger;

        /// <summary>
        /// Injected context shared by the lookup, the eager load and the tracking-setting changes
        /// below; the loaded entity is tracked here and handed to the scoped services.
        /// </summary>
        private readonly DataContext _context;

        public DeploymentAdministrationService(
           DataContext dataContext,
           IServiceScopeFactory serviceScopeFactory,
           ILogger<DeploymentAdministrationService> logger)
        {
            _context = dataContext;
            _serviceScopeFactory = serviceScopeFactory;
            _logger = logger;
        }

        #region debugging

        public async Task ValidateAndResyncDeploymentComponents(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            // The id is null when no deployment matches the user and key. The query below then
            // finds no row, and deployment stays null when it is passed to each service.
            var deploymentId = new DeploymentService(_context).GetDeploymentEntity(userName, externalDeploymentKey)?.DeploymentId;
            _logger.LogInformation($"[DeploymentService] Re-syncing the current deployment's components (deploymentId = {deploymentId}) with the data grid (initiated by user {userName})");

            // Updated before each stage so that the catch block can report which stage failed. It
            // stays empty if the failure happens before the first stage.
            var progressTracker = string.Empty;
            try
            {
                // These settings are not reset when the method ends, so any later use of the same
                // context keeps them.
                _context.ChangeTracker.LazyLoadingEnabled = true;
                _context.ChangeTracker.AutoDetectChangesEnabled = false; // declutter the log

                // Services resolved from this scope are disposed when the using block ends, after
                // all four syncs have finished.
                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    DataLayer.EfClasses.Deployment deployment = null;
                    var deploymentQuery = _context.Deployments.Where(x => x.DeploymentId == deploymentId);
                    // Any() runs its own query first, so the Include/Load below runs only when the
                    // row exists.
                    if (deploymentQuery.Any())
                    {
                        // Load() pulls the deployment and its navigation collections into the
                        // change tracker. The last ThenInclude applies to DataExporters because it
                        // chains on the most recent Include.
                        deploymentQuery
                            .Include(d => d.Modules)
                                .ThenInclude(t => t.ResourceFiles)
                            .Include(d => d.Connections)
                                .ThenInclude(c => c.ConnectionParameters)
                            .Include(d => d.Widgets)
                            .Include(d => d.Queries)
                            .Include(d => d.DataExporters)
                            .ThenInclude(c => c.DataExporterParameters)
                            .Load();
                        // SingleOrDefault re-queries by the same id and returns the tracked
                        // instance, with its collections already filled in by the earlier Load.
                        deployment = deploymentQuery.SingleOrDefault();
                    }

                    // Modules
                    IModuleService moduleService = scope.ServiceProvider.GetRequiredService<IModuleService>();
                    if (moduleService != null)
                    {
                        // The stages run in a fixed order: modules, connections, widgets, queries.
                        // Each one is awaited, so an exception stops every later stage.
                        progressTracker = "Modules";
                        _logger.LogInformation($"[DeploymentService] Re-syncing {progressTracker}");
                        await moduleService.SynchronizeDatagridAsync(deployment);
                    }
                    else
                    {
                        _logger.LogError("[DeploymentService] Unable to retrieve IModuleService.");
                    }

                    // Connections
                    IConnectionService connectionService = scope.ServiceProvider.GetRequiredService<IConnectionService>();
                    if (connectionService != null)
                    {
                        progressTracker = "connections";
                        _logger.LogInformation($"[DeploymentService] Re-syncing {progressTracker}");
                        await connectionService.SynchronizeDatagridAsync(deployment);
                    }
                    else
                    {
                        _logger.LogError("[DeploymentService] Unable to retrieve IConnectionService.");
                    }

                    // Widgets
                    IWidgetService widgetService = scope.ServiceProvider.GetRequiredService<IWidgetService>();
                    if (widgetService != null)
                    {
                        progressTracker = "dashboard widgets";
                        _logger.LogInformation($"[DeploymentService] Re-syncing {progressTracker}");
                        await widgetService.SynchronizeDatagridAsync(deployment);
                    }
                    else
                    {
                        _logger.LogError("[DeploymentService] Unable to retrieve IWidgetService.");
                    }

                    // Queries
                    IQueryService queryService = scope.ServiceProvider.GetRequiredService<IQueryService>();
                    if (queryService != null)
                    {
                        progressTracker = "continuous queries";
                        _logger.LogInformation($"[DeploymentService] Re-syncing {progressTracker}");
                        await queryService.SynchronizeDatagridAsync(deployment);
                    }
                    else
                    {
                        _logger.LogError("[DeploymentService] Unable to retrieve IQueryService.");
                    }
                }

                _logger.LogInformation($"[DeploymentService] Re-syncing completed");
            }
            catch (Exception ex)
            {
                // The full exception text goes only to the log. The rethrown ApplicationException
                // carries just the stage message and no inner exception.
                var sb = new StringBuilder();
                ex.WriteTo(sb);
                var err = $"Could not complete the data integrity check, error occurred while re-syncing {progressTracker}.";
                _logger.LogError($"{err} {sb.ToString()}");
                throw new ApplicationException(err);
            }
        }

        #endregion
    }
}
