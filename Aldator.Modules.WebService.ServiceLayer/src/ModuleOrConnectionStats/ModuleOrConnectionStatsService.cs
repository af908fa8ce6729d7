/*
 * Reports per-module and per-connection throughput figures for a deployment and manages the grid
 * entries that produce them. The public Get methods resolve the deployment entity and load its
 * Modules or Connections from the EF DataContext. For each item, they read a record keyed by plain
 * name from a per-deployment results cache. That record becomes Running, Error, Unknown or
 * NotDeployed. The Start and Stop methods add or remove a PMI object in a shared widget cache
 * under a prefixed key, and the Clear methods delete results records. Grid connections and caches
 * are memoized by deployment name; ResetAldatorConnection drops them so later calls rebuild them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.Common.PersistenceProviderDefinitions;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats
{
  using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;
  using ConnectionStatistics = Aldator.Modules.WebService.DataLayer.GridModels.ConnectionStatistics;
  using Connection = Aldator.Modules.WebService.DataLayer.EfClasses.Connection;
  using Module = Aldator.Modules.WebService.DataLayer.EfClasses.Module;

  public class ModuleOrConnectionStatsService : IModuleOrConnectionStatsService
  {
    /// <summary>
    /// Cache name for the PMI objects; module and connection entries share this one cache and are
    /// told apart only by key prefix.
    /// </summary>
    private const string _widgetNamespace = "__aldator_widgets";

    /// <summary>
    /// Written into the PMI object's Name. The cache key repeats this prefix plus "_" and the
    /// module name, e.g. "__module_stats_orders" for a module named orders.
    /// </summary>
    private const string _moduleStatsPrefix = "__module_stats";

    private const string _connectionSatsPrefix = "__connector_stats";

    /// <summary>
    /// Cache name where connection results are read and cleared, keyed by the bare connection name.
    /// </summary>
    private const string _connectionStatsResultsNamespace = "__aldator_connection_statistics";

    private const string _moduleStatsResultsNamespace = "__aldator_module_statistics";

    /// <summary>
    /// Widget cache per deployment name, filled lazily by GetPmiObjectCache.
    /// </summary>
    private readonly Dictionary<string, Cache<String, ModuleOrConnectionStatsPmiObject>> _widgetCaches = new Dictionary<string, Cache<string, ModuleOrConnectionStatsPmiObject>>();

    private readonly DataContext _dataContext;

    /// <summary>
    /// One grid connection per deployment name, shared by the widget cache and both results caches
    /// of that deployment.
    /// </summary>
    private readonly ConcurrentDictionary<string, GridConnection> _gridConnections = new ConcurrentDictionary<string, GridConnection>();

    private readonly DeploymentService _deploymentService;

    /// <summary>
    /// Results caches per deployment name; GetPmiResultsCache chooses this one or the module one by
    /// its flag.
    /// </summary>
    private readonly Dictionary<string, Cache<string, ModuleOrConnectionStats>> _connectorResultsCaches = new Dictionary<string, Cache<string, ModuleOrConnectionStats>>();

    private readonly Dictionary<string, Cache<string, ModuleOrConnectionStats>> _moduleResultsCaches = new Dictionary<string, Cache<string, ModuleOrConnectionStats>>();

    private readonly Microsoft.Extensions.Logging.ILogger<ModuleOrConnectionStatsService> _logger;

    public ModuleOrConnectionStatsService(DataContext dataContext, Microsoft.Extensions.Logging.ILogger<ModuleOrConnectionStatsService> logger)
    {
      _dataContext = dataContext;
      // The deployment service is created here on the same DataContext rather than injected.
      _deploymentService = new DeploymentService(_dataContext);
      _logger = logger;
    }

    public async Task<ModuleStatistics> GetModuleStatisticsAsync(string userName, ExternalDeploymentKey deploymentKey, string moduleName)
    {
      var deployment = _deploymentService.GetDeploymentEntity(userName, deploymentKey);

      // Load it from the database
      _dataContext.Entry(deployment).Collection(d => d.Modules).Load();

      // Exact, case-sensitive name match; if two modules share a name, the first in the loaded
      // collection wins.
      var module = deployment.Modules.FirstOrDefault(d => d.Name == moduleName);
      if (module == null)
      {
        // An unknown module name gives ArgumentException, while the connection lookup below throws
        // KeyNotFoundException for the same case.
        throw new ArgumentException($"No module with the name {moduleName} could be found.");
      }

      return await GetModuleStatsAsync(deployment, module);
    }

    public async Task<IEnumerable<ModuleStatistics>> GetAllModuleStatisticsAsync(string userName, ExternalDeploymentKey deploymentKey)
    {
      var deployment = _deploymentService.GetDeploymentEntity(userName, deploymentKey);

      // Load it from the database
      _dataContext.Entry(deployment).Collection(d => d.Modules).Load();

      var moduleStatistics = new List<ModuleStatistics>();

      // A deployment with no modules yields an empty list rather than an error.
      if (deployment.Modules != null && deployment.Modules.Any())
      {
        foreach (var module in deployment.Modules)
        {
          // Each module is awaited in turn, so lookups run one after another in collection order.
          moduleStatistics.Add(await GetModuleStatsAsync(deployment, module));
        }
      }

      return moduleStatistics;
    }

    private async Task<ModuleStatistics> GetModuleStatsAsync(Deployment deployment, Module module)
    {
      // A module's status is the status of the module package that holds it.
      if (_dataContext.Set<ModulePackage>().Where(p => p.Modules.Any(m => m.ModuleId == module.ModuleId)).Select(p => p.Status).FirstOrDefault() == ModuleStatus.NotDeployed)
      {
        // If no package contains the module, FirstOrDefault yields the enum's default value, and
        // that value is what gets compared.
        return new ModuleStatistics
        {
          Name = module.Name,
          AverageMessageSize = default,
          MessagesPerSecond = default,
          Status = ModuleStatus.NotDeployed,
        };
      }

      // Any failure here is caught below and reported as Unknown, including a missing results
      // record, for which GetModuleStatsResultAsync throws.
      try
      {
        var result = await GetModuleStatsResultAsync(deployment, module.Name);

        // Only an exact RunningStatus copies the figures; every other status gives Error with
        // zeroed figures.
        if (result.Status == ModuleOrConnectionStatsStatics.RunningStatus)
        {
          return new ModuleStatistics
          {
            Name = module.Name,
            AverageMessageSize = result.AverageMessageSize,
            MessagesPerSecond = result.MessagesPerSecond,
            Status = ModuleStatus.Running,
          };
        }
        else
        {
          return new ModuleStatistics
          {
            Name = module.Name,
            AverageMessageSize = default,
            MessagesPerSecond = default,
            Status = ModuleStatus.Error
          };
        }
      }
      catch (Exception e)
      {
        // Only the message is logged; execution then falls through to the Unknown result.
        _logger.LogError($"Unable to find statistics for module {module.Name}: {e.Message}");
      }

      // This is the default for a module that hasn't been started (it won't yet have PMI statistics)
      return new ModuleStatistics
      {
        Name = module.Name,
        AverageMessageSize = default,
        MessagesPerSecond = default,
        Status = ModuleStatus.Unknown
      };
    }

    public async Task<ConnectionStatistics> GetConnectionStatisticsAsync(string userName, ExternalDeploymentKey deploymentKey, string connectionName)
    {
      var deployment = _deploymentService.GetDeploymentEntity(userName, deploymentKey);

      // Load it from the database
      _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

      // Connections are matched case-sensitively on ConnectionName; the first match wins.
      var connection = deployment.Connections.FirstOrDefault(c => c.ConnectionName == connectionName);
      if (connection == null)
      {
        throw new KeyNotFoundException($"No module with the name {connectionName} could be found.");
      }

      // A single persistence provider is refused outright, whereas the all-connections method
      // silently skips them.
      if (PersistenceProviderStatics.IsPersistenceProvider(connection.Type))
      {
        throw new ArgumentException("Cannot get statistics for a persistence provider.");
      }

      return await GetConnectionStatsAsync(deployment, connection);
    }

    public async Task<IEnumerable<ConnectionStatistics>> GetAllConnectionStatisticsAsync(string userName, ExternalDeploymentKey deploymentKey)
    {
      var deployment = _deploymentService.GetDeploymentEntity(userName, deploymentKey);

      // Load it from the database
      _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

      var connections = deployment.Connections;

      var connectionStatistics = new List<ConnectionStatistics>();

      // A deployment with no connections returns an empty list.
      if (connections != null && connections.Any())
      {
        // Filter out persistence providers
        foreach (var module in connections.Where(c => !PersistenceProviderStatics.IsPersistenceProvider(c.Type)))
        {
          // Awaited sequentially, like the module loop.
          connectionStatistics.Add(await GetConnectionStatsAsync(deployment, module));
        }
      }

      return connectionStatistics;
    }

    private async Task<ConnectionStatistics> GetConnectionStatsAsync(Deployment deployment, Connection connection)
    {
      // Unlike modules, deployment state comes straight from the connection entity, with no extra
      // query.
      if (connection.Status == ConnectionStatus.NotDeployed)
      {
        return new ConnectionStatistics
        {
          Name = connection.ConnectionName,
          AverageMessageSize = default,
          MessagesPerSecond = default,
          Status = ConnectionStatus.NotDeployed,
        };
      }

      try
      {
        var result = await GetConnectionStatsResultAsync(deployment, connection.ConnectionName);

        if (result.Status == ModuleOrConnectionStatsStatics.RunningStatus)
        {
          return new ConnectionStatistics
          {
            Name = connection.ConnectionName,
            AverageMessageSize = result.AverageMessageSize,
            MessagesPerSecond = result.MessagesPerSecond,
            Status = ConnectionStatus.Running,
          };
        }
        else
        {
          return new ConnectionStatistics
          {
            Name = connection.ConnectionName,
            AverageMessageSize = default,
            MessagesPerSecond = default,
            Status = ConnectionStatus.Error
          };
        }
      }
      catch (Exception e)
      {
        _logger.LogError($"Unable to find statistics for connection {connection.ConnectionName}: {e.Message}");
      }

      // This is the default for a module that hasn't been started (it won't yet have PMI statistics)
      return new ConnectionStatistics
      {
        Name = connection.ConnectionName,
        AverageMessageSize = default,
        MessagesPerSecond = default,
        Status = ConnectionStatus.Unknown
      };
    }

    /// <summary>
    /// Deletes the module's results record, keyed by bare module name. NotFound counts as success,
    /// so clearing twice does not throw.
    /// </summary>
    public async Task ClearModuleStatsResultsAsync(Deployment deployment, string moduleName)
    {
      var cache = await GetPmiResultsCache(deployment, true);

      var response = await cache.RemoveAsync(moduleName);
      if (response.Result != ServerResult.Removed && response.Result != ServerResult.NotFound)
      {
        throw new Exception($"Could not remove module stats for module {moduleName}: {response.Result}");
      }
    }

    public async Task ClearConnectionStatsResultsAsync(Deployment deployment, string connectionName)
    {
      var cache = await GetPmiResultsCache(deployment, false);

      var response = await cache.RemoveAsync(connectionName);
      if (response.Result != ServerResult.Removed && response.Result != ServerResult.NotFound)
      {
        throw new Exception($"Could not remove stats for connection {connectionName}: {response.Result}");
      }

      // This connection is opened afresh on every call and is not stored in _gridConnections.
      var gridConnection = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);

      // Per-connection counting cache whose name is the prefix plus the connection name, e.g.
      // "__aldator_connection_hoststats_orders"; ClearAsync empties it entirely.
      var countingCache = new CacheBuilder<string, object>("__aldator_connection_hoststats_" + connectionName, gridConnection).Build();

      await countingCache.ClearAsync();
    }

    /// <summary>
    /// Registers a PMI object named by the module prefix and carrying the module name, keyed
    /// "__module_stats_" plus the name.
    /// </summary>
    public async Task StartServerPMIForModuleStatsAsync(Deployment deployment, string moduleName)
    {
      var cache = await GetPmiObjectCache(deployment);

      var stats = new ModuleOrConnectionStatsPmiObject { Name = _moduleStatsPrefix, ModelName = moduleName };

      var response = await cache.AddAsync($"__module_stats_{moduleName}", stats);

      // An existing entry is removed and re-added once. If the remove does not return Removed,
      // response still holds that remove result, which is not Added, so the check below throws and
      // reports it.
      if (response.Result == ServerResult.AlreadyExistsError)
      {
        // We'll remove it and try again - the module is now re-running
        response = await cache.RemoveAsync($"__module_stats_{moduleName}");
        if (response.Result == ServerResult.Removed)
        {
          response = await cache.AddAsync($"__module_stats_{moduleName}", stats);
        }
      }

      // Only Added counts as success; any other outcome of the add path raises an exception naming
      // the server result.
      if (response.Result != ServerResult.Added)
      {
        throw new Exception($"The module stats object for module {moduleName} was not added: {response.Result}");
      }
    }

    /// <summary>
    /// Removes the module's PMI object; NotFound is tolerated, so stopping a module that was never
    /// started does not throw.
    /// </summary>
    public async Task StopServerPMIForModuleStatsAsync(Deployment deployment, string moduleName)
    {
      var cache = await GetPmiObjectCache(deployment);

      var response = await cache.RemoveAsync($"__module_stats_{moduleName}");
      if (response.Result != ServerResult.Removed && response.Result != ServerResult.NotFound)
      {
        throw new Exception($"The module stats object for module {moduleName} was not removed: {response.Result}");
      }
    }

    /// <summary>
    /// Same add, remove and re-add sequence as the module version, using the connector prefix and
    /// key.
    /// </summary>
    public async Task StartServerPMIForConnectorStatsAsync(Deployment deployment, string connectionName)
    {
      _logger.LogInformation($"Starting the PMI for the statistics for connection {connectionName}.");

      var cache = await GetPmiObjectCache(deployment);

      var stats = new ModuleOrConnectionStatsPmiObject { Name = _connectionSatsPrefix, ModelName = connectionName };

      var response = await cache.AddAsync($"__connector_stats_{connectionName}", stats);

      if (response.Result == ServerResult.AlreadyExistsError)
      {
        // We'll remove it and try again - the module is now re-running
        response = await cache.RemoveAsync($"__connector_stats_{connectionName}");
        if (response.Result == ServerResult.Removed)
        {
          response = await cache.AddAsync($"__connector_stats_{connectionName}", stats);
        }
      }

      if (response.Result != ServerResult.Added)
      {
        throw new Exception($"The connector stats object for connection {connectionName} was not added: {response.Result}");
      }
    }

    /// <summary>
    /// NotFound is tolerated here as well, so a repeated stop is harmless.
    /// </summary>
    public async Task StopServerPMIForConnectorStatsAsync(Deployment deployment, string connectionName)
    {
      var cache = await GetPmiObjectCache(deployment);

      var response = await cache.RemoveAsync($"__connector_stats_{connectionName}");
      if (response.Result != ServerResult.Removed && response.Result != ServerResult.NotFound)
      {
        throw new Exception($"The connector stats object for connector {connectionName} was not removed: {response.Result}");
      }
    }

    /// <summary>
    /// Only Retrieved returns a record; any other result throws, which GetModuleStatsAsync turns
    /// into Unknown.
    /// </summary>
    private async Task<ModuleOrConnectionStats> GetModuleStatsResultAsync(Deployment deployment, string moduleName)
    {
      var cache = await GetPmiResultsCache(deployment, true);

      var response = await cache.ReadAsync(moduleName, default(ReadOptions));
      if (response.Result == ServerResult.Retrieved)
      {
        return response.Value!;
      }
      throw new Exception($"Could not find module stats for module {moduleName}: {response.Result}");
    }

    private async Task<ModuleOrConnectionStats> GetConnectionStatsResultAsync(Deployment deployment, string connectionName)
    {
      var cache = await GetPmiResultsCache(deployment, false);

      var response = await cache.ReadAsync(connectionName, default(ReadOptions));
      if (response.Result == ServerResult.Retrieved)
      {
        return response.Value!;
      }
      throw new Exception($"Could not find stats for connection {connectionName}: {response.Result}");
    }

    /// <summary>
    /// Returns synchronously through Task.FromResult; nothing is awaited. The connection is created
    /// with the blocking Connect on the first use of a deployment name.
    /// </summary>
    private Task<Cache<string, ModuleOrConnectionStats>> GetPmiResultsCache(Deployment deployment, bool isForModules)
    {
      GridConnection gridConnection = _gridConnections.GetOrAdd(deployment.Name, name =>
      {
        return GridConnection.Connect(deployment.AldatorConnectionString);
      });

      Cache<string, ModuleOrConnectionStats> cache;

      // The flag chooses both the dictionary and the cache name, so module and connection results
      // never share a cache.
      var caches = isForModules ? _moduleResultsCaches : _connectorResultsCaches;

      var cacheName = isForModules ? _moduleStatsResultsNamespace : _connectionStatsResultsNamespace;

      if (caches.ContainsKey(deployment.Name))
      {
        cache = caches[deployment.Name];
      }
      else
      {
        // Results records are stored as camel-case JSON, so whatever writes them must use the same
        // shape.
        cache = new CacheBuilder<string, ModuleOrConnectionStats>(cacheName, gridConnection)
          .SetSerialization((stat, stream) => CamelCaseJsonSerialization.Serialize(stat, stream), (stream) => CamelCaseJsonSerialization.Deserialize<ModuleOrConnectionStats>(stream)!)
          .Build();
        caches[deployment.Name] = cache;
      }

      return Task.FromResult(cache);
    }

    private Task<Cache<string, ModuleOrConnectionStatsPmiObject>> GetPmiObjectCache(Deployment deployment)
    {
      GridConnection gridConnection = _gridConnections.GetOrAdd(deployment.Name, name =>
      {
        return GridConnection.Connect(deployment.AldatorConnectionString);
      });

      Cache<string, ModuleOrConnectionStatsPmiObject> cache;
      // Cached per deployment name; a rename of the deployment would build a new cache and a new
      // connection.
      if (_widgetCaches.ContainsKey(deployment.Name))
      {
        cache = _widgetCaches[deployment.Name];
      }
      else
      {
        cache = new CacheBuilder<string, ModuleOrConnectionStatsPmiObject>(_widgetNamespace, gridConnection)
          .SetSerialization((stats, stream) => CamelCaseJsonSerialization.Serialize(stats, stream), (stream) => CamelCaseJsonSerialization.Deserialize<ModuleOrConnectionStatsPmiObject>(stream)!)
          .Build();
        _widgetCaches[deployment.Name] = cache;
      }

      return Task.FromResult(cache);
    }

    /// <summary>
    /// Forgets the connection and all three caches for the deployment, so the next call reconnects
    /// using its current AldatorConnectionString. Names with no entries are ignored by both Remove
    /// calls.
    /// </summary>
    public void ResetAldatorConnection(string userId, ExternalDeploymentKey deploymentKey)
    {
      var deployment = _deploymentService.GetDeploymentEntity(userId, deploymentKey);
      _gridConnections.Remove(deployment.Name, out var _);
      _widgetCaches.Remove(deployment.Name);
      _moduleResultsCaches.Remove(deployment.Name);
      _connectorResultsCaches.Remove(deployment.Name);
    }
  }
}
