/*
 * Manages a deployment's data exporters and keeps the database rows, read and written through
 * DataContext, in step with the exporters running on the deployment's grid. Each public operation
 * first resolves the deployment, either by user, org and deployment name or by user and external
 * key, with its DataExporters collection loaded. It then hands that entity to a private overload
 * that does the work in memory. Starting and stopping connect to the deployment's connection
 * string and call DataExporterManager. They record the new status and save only after the grid
 * call returns; grid failures are logged and rethrown as ApplicationException. Deleting also
 * strips the exporter from widgets' export lists and clears its data namespace before the row is
 * removed, and SynchronizeDatagridAsync replays each stored status onto the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Client.KeyEncoding;
using Aldator.Modules.DataExporter;
using Aldator.Modules.DataExporter.Client;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.DataExporter;

public class DataExporterService : IDataExporterService
{
    /// <summary>
    /// Entities loaded through this context stay tracked, so status changes made on them are
    /// written by the next SaveChangesAsync in any method.
    /// </summary>
    private readonly DataContext _context;
    
    /// <summary>
    /// Used only when deleting, to remove the exporter's name from widgets that export to it.
    /// </summary>
    private readonly Widget.IWidgetService _widgetService;

    private readonly ILogger<DataExporterService> _logger;
    
    public DataExporterService(DataContext dataContext, Widget.IWidgetService widgetService, ILogger<DataExporterService> logger)
    {
        _context = dataContext;
        _widgetService = widgetService;
        _logger = logger;
    }
    
    /// <summary>
    /// Only userName and deploymentName are checked for blanks; orgName is passed to
    /// DeploymentService unchecked.
    /// </summary>
    private DataLayer.EfClasses.Deployment GetDeploymentWithDataExporterEntities(string userName, string orgName, string deploymentName)
    {
        if (string.IsNullOrEmpty(userName))
        {
            throw new ArgumentException("userName cannot be blank", nameof(userName));
        }
        
        if (string.IsNullOrEmpty(deploymentName))
        {
            throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName));
        }
        
        var deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
        // The exporters are loaded explicitly because every caller searches or iterates
        // deployment.DataExporters in memory, with no further query.
        _context.Entry(deployment).Collection(d => d.DataExporters).Load();

        return deployment;
    }

    /// <summary>
    /// Same as the name-based lookup, but it resolves the deployment by external key, which is not
    /// checked here.
    /// </summary>
    private DataLayer.EfClasses.Deployment GetDeploymentWithDataExporterEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
    {
        if (string.IsNullOrEmpty(userName))
        {
            throw new ArgumentException("userName cannot be blank", nameof(userName));
        }

        var deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
        _context.Entry(deployment).Collection(d => d.DataExporters).Load();

        return deployment;
    }

    private DataLayer.EfClasses.DataExporter GetDataExporterEntity(DataLayer.EfClasses.Deployment deployment, string dataExporterName)
    {
        // SingleOrDefault throws InvalidOperationException if two exporters share a name.
        // AddNewDataExporter's duplicate check keeps names unique per deployment. The match is
        // ordinal and case-sensitive.
        var dataExporter = deployment.DataExporters.SingleOrDefault(c => c.DataExporterName == dataExporterName);

        if (dataExporter == null)
        {
            throw new KeyNotFoundException("Data exporter '" + dataExporterName + "' does not exist");
        }

        // Parameters are loaded so that callers can copy them into DTOs or pass them to the grid.
        _context.Entry(dataExporter).Collection(c => c.DataExporterParameters).Load();

        return dataExporter;
    }
    
    /// <summary>
    /// This overload does no status check; the public start methods reject an already active
    /// exporter before calling it.
    /// </summary>
    private async Task StartDataExporter(DataLayer.EfClasses.Deployment deployment, string dataExporterName)
    {
        var dataExporter = GetDataExporterEntity(deployment, dataExporterName);

        await StartDataExporter(deployment, dataExporter);
    }

    private async Task StartDataExporter(DataLayer.EfClasses.Deployment deployment, DataLayer.EfClasses.DataExporter dataExporter)
    {
        // A new exporter built by AddNewDataExporter already has its list, so only a tracked
        // entity whose parameters were never loaded reaches the load here.
        if (dataExporter.DataExporterParameters == null)
        {
            await _context.Entry(dataExporter).Collection(d => d.DataExporterParameters).LoadAsync();
        }

        var conn = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);

        // Turns parameter rows into a name-to-argument map; two rows with the same ParameterName
        // make ToDictionary throw ArgumentException.
        Dictionary<string, string> namedParameters = dataExporter.DataExporterParameters
            .Select(p => (p.ParameterName, p.Argument))
            .ToDictionary();
        
        // Any grid failure is wrapped as ApplicationException, which is the type
        // AddNewDataExporter catches to keep a new exporter inactive.
        try
        {
            await DataExporterManager.StartExporterAsync(conn, dataExporter.DataExporterName, dataExporter.Type, namedParameters);
        }
        catch (Exception e)
        {
            _logger.LogError($"Could not start {dataExporter.DataExporterName} data exporter. {e.ToString()}");
            throw new ApplicationException($"Could not start {dataExporter.DataExporterName} data exporter. {e.Message}", e);
        }

        // Active is recorded only after the grid accepted the start. For a new exporter this save
        // runs before the entity is added to the deployment, so that entity is persisted by
        // AddNewDataExporter's later save.
        dataExporter.Status = DataExporterStatus.Active;
        await _context.SaveChangesAsync();
    }
    
    /// <summary>
    /// This entity overload, used by delete and synchronization, does not reject an inactive
    /// exporter, so synchronization can issue a stop for every stored inactive exporter.
    /// </summary>
    private async Task StopDataExporter(DataLayer.EfClasses.Deployment deployment, DataLayer.EfClasses.DataExporter dataExporter)
    {
        if (dataExporter.DataExporterParameters == null)
        {
            await _context.Entry(dataExporter).Collection(d => d.DataExporterParameters).LoadAsync();
        }
        
        var conn = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);
        
        try
        {
            await DataExporterManager.StopExporterAsync(conn, dataExporter.DataExporterName);
        }
        catch (Exception e)
        {
            _logger.LogError($"Could not stop {dataExporter.DataExporterName} data exporter. {e.ToString()}");
            throw new ApplicationException($"Could not stop {dataExporter.DataExporterName} data exporter. {e.Message}", e);
        }

        // Inactive is recorded only if the grid stop succeeded; otherwise the exception leaves the
        // stored status unchanged.
        dataExporter.Status = DataExporterStatus.Inactive;
        await _context.SaveChangesAsync();
    }

    public Task<DataLayer.EfClasses.DataExporter> AddNewDataExporter(string userName, string orgName,
        string deploymentName, DataExporterDetails newDataExporter)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);

        return AddNewDataExporter(deployment, newDataExporter);
    }

    public Task<DataLayer.EfClasses.DataExporter> AddNewDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey,
        DataExporterDetails newDataExporter)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);

        return AddNewDataExporter(deployment, newDataExporter);
    }

    /// <summary>
    /// Rejects a duplicate name, builds the entity and its parameter rows, and starts it on the
    /// grid when it is requested as active. Only then does it attach the entity and save it.
    /// </summary>
    private async Task<DataLayer.EfClasses.DataExporter> AddNewDataExporter(DataLayer.EfClasses.Deployment deployment, DataExporterDetails newDataExporter)
    {
        if (newDataExporter == null) throw new ArgumentNullException(nameof(newDataExporter));

        // The name comparison is ordinal, so "Csv" and "csv" count as different exporters.
        if (deployment.DataExporters.SingleOrDefault(c => c.DataExporterName == newDataExporter.DataExporterName) != null)
        {
            throw new DuplicateNameException("A data exporter named " + newDataExporter.DataExporterName +
                                             " already exists within this deployment.");
        }

        var widgetExporter = new DataLayer.EfClasses.DataExporter
        {
            DataExporterName = newDataExporter.DataExporterName,
            Status = newDataExporter.Status,
            Type = newDataExporter.Type,
            DataExporterParameters = new List<DataExporterParameter>(newDataExporter.Parameters.Count)
        };

        foreach (KeyValuePair<string, string> p in newDataExporter.Parameters)
        {
            var parameter = new DataExporterParameter { ParameterName = p.Key, Argument = p.Value };
            widgetExporter.DataExporterParameters.Add(parameter);
        }
        
        // The grid start runs before the entity is added to the deployment. If it fails, the
        // exception propagates and the exporter is never added or saved; the Inactive reset below
        // affects only the in-memory object.
        if (widgetExporter.Status == DataExporterStatus.Active)
        {
            try
            {
                await StartDataExporter(deployment, widgetExporter);
            }
            catch (System.ApplicationException)
            {
                // Failed to upload data exporter to AldaTor, therefore it should remain in a stopped state in the database.
                widgetExporter.Status = DataExporterStatus.Inactive;
                throw;
            }
        }

        // Adding to the loaded collection is what makes the context insert the exporter and its
        // parameters on save.
        deployment.DataExporters.Add(widgetExporter);
        
        await _context.SaveChangesAsync();

        return widgetExporter;
    }

    public Task DeleteDataExporter(string userName, string orgName, string deploymentName, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);
        // Passing default for the key makes the shared delete path use the name-based widget
        // lookup and update.
        return DeleteDataExporter(userName, orgName, deploymentName, default, deployment, dataExporterName);
    }

    public Task DeleteDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);

        // Passing a real key with null names makes the shared delete path use the key-based widget
        // calls.
        return DeleteDataExporter(userName, null, null, externalDeploymentKey, deployment,
            dataExporterName);
    }

    /// <summary>
    /// The steps run in this order: stop on the grid if active, unlink from widgets, clear the data
    /// namespace, then remove the row and save. If any step throws, the database row stays in
    /// place.
    /// </summary>
    private async Task DeleteDataExporter(string userName, string orgName, string deploymentName, ExternalDeploymentKey externalDeploymentKey, DataLayer.EfClasses.Deployment deployment, string dataExporterName)
    {
        var exporterToDelete = deployment.DataExporters.SingleOrDefault(c => c.DataExporterName == dataExporterName);

        if (exporterToDelete == null)
        {
            throw new KeyNotFoundException("Data exporter '" + dataExporterName + "' does not exist");
        }

        if (exporterToDelete.Status == DataExporterStatus.Active)
        {
            await StopDataExporter(deployment, exporterToDelete);
        }
        
        // A key equal to its default value means the caller came through the name-based overload.
        var deploymentWidgets = externalDeploymentKey != default ? _widgetService.GetWidgets(userName, externalDeploymentKey, dataExporterName) : _widgetService.GetWidgets(userName, orgName, deploymentName, dataExporterName);

        if (deploymentWidgets != null)
        {
            foreach (var widgetDetails in deploymentWidgets)
            {
                // Keeps every export target except the deleted name, compared ordinally; for
                // example, deleting "csv1" turns ["a","csv1","b"] into ["a","b"].
                var widgetExportsWithDeletedExporters = widgetDetails.ExportTo.Where(item => string.CompareOrdinal(item, dataExporterName) != 0).ToList();

                widgetDetails.ExportTo = widgetExportsWithDeletedExporters ?? Enumerable.Empty<string>();

                if (externalDeploymentKey != default)
                {
                    await _widgetService.UpdateWidget(userName, externalDeploymentKey, widgetDetails);
                }
                else
                {
                    await _widgetService.UpdateWidget(userName, orgName, deploymentName, widgetDetails);
                }
            }
        }
        // Clears the cache namespace that holds this exporter's exported data on the grid; see
        // ClearDataExportNamespace.
        await ClearDataExportNamespace(deployment.AldatorConnectionString!, dataExporterName);
        // The deployment's exporters and the parameters loaded with them are tracked by this
        // context, so the removal is written by the save that follows.
        _context.Remove(exporterToDelete);
        await _context.SaveChangesAsync();
    }

    public DataExporterDetails GetDataExporter(string userName, string orgName, string deploymentName, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);

        return GetDataExporter(deployment, dataExporterName);
    }

    public DataExporterDetails GetDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);

        return GetDataExporter(deployment, dataExporterName);
    }

    /// <summary>
    /// Copies the entity into a DTO. Two parameters with the same name would make Add throw
    /// ArgumentException.
    /// </summary>
    private DataExporterDetails GetDataExporter(DataLayer.EfClasses.Deployment deployment,
        string dataExporterName)
    {
        var dataExporter = GetDataExporterEntity(deployment, dataExporterName);
        
        var dataExporterDetails = new DataExporterDetails
        {
            DataExporterName = dataExporter.DataExporterName,
            Status = dataExporter.Status,
            Type = dataExporter.Type,
            Parameters = new Dictionary<string, string>(dataExporter.DataExporterParameters.Count),
        };

        foreach (var parameter in dataExporter.DataExporterParameters)
        {
            dataExporterDetails.Parameters.Add(parameter.ParameterName, parameter.Argument);
        }

        return dataExporterDetails;
    }

    public IEnumerable<DataExporterDetails> GetAllDataExporters(string userName, string orgName, string deploymentName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);

        return GetAllDataExporters(deployment);
    }

    public IEnumerable<DataExporterDetails> GetAllDataExporters(string userName, ExternalDeploymentKey externalDeploymentKey)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);

        return GetAllDataExporters(deployment);
    }

    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates it. Each exporter's
    /// parameters are then loaded through _context, so the context must still be usable at that
    /// time.
    /// </summary>
    private IEnumerable<DataExporterDetails> GetAllDataExporters(DataLayer.EfClasses.Deployment deployment)
    {
        foreach (var dataExporter in deployment.DataExporters)
        {
            _context.Entry(dataExporter).Collection(c => c.DataExporterParameters).Load();
            
            var dataExporterDetails = new DataExporterDetails
            {
                DataExporterName = dataExporter.DataExporterName,
                Status = dataExporter.Status,
                Type = dataExporter.Type,
                Parameters = new Dictionary<string, string>(dataExporter.DataExporterParameters.Count),
            };

            foreach (var parameter in dataExporter.DataExporterParameters)
            {
                dataExporterDetails.Parameters.Add(parameter.ParameterName, parameter.Argument);
            }

            yield return dataExporterDetails;
        }
    }

    public IEnumerable<string> GetDataExporterNames(string userName, string orgName, string deploymentName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);
        
        // The result is a deferred projection over the already loaded collection; no further
        // database query runs.
        return deployment.DataExporters.Select(c => c.DataExporterName);
    }

    public IEnumerable<string> GetDataExporterNames(string userName, ExternalDeploymentKey externalDeploymentKey)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);
        
        return deployment.DataExporters.Select(c => c.DataExporterName);
    }

    public Task StartDataExporter(string userName, string orgName, string deploymentName, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);
        var dataExporter = GetDataExporterEntity(deployment, dataExporterName);

        // Rejects a second start with InvalidOperationException before any grid connection is
        // opened.
        if (dataExporter.Status == DataExporterStatus.Active)
        {
            throw new InvalidOperationException($"{dataExporter.DataExporterName} is already started within this deployment.");
        }

        // The name overload looks the exporter up again and gets the same tracked instance.
        return StartDataExporter(deployment, dataExporterName);
    }

    public Task StartDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);
        var dataExporter = GetDataExporterEntity(deployment, dataExporterName);

        if (dataExporter.Status == DataExporterStatus.Active)
        {
            throw new InvalidOperationException($"{dataExporter.DataExporterName} is already started within this deployment.");
        }

        return StartDataExporter(deployment, dataExporterName);
    }

    public Task StopDataExporter(string userName, string orgName, string deploymentName, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, orgName, deploymentName);

        // The name overload rejects an exporter that is already inactive before contacting the
        // grid.
        return StopDataExporter(deployment, dataExporterName);
    }

    public Task StopDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName)
    {
        var deployment = GetDeploymentWithDataExporterEntities(userName, externalDeploymentKey);

        return StopDataExporter(deployment, dataExporterName);
    }
    
    /// <summary>
    /// Iterates only the exporters already present on the passed deployment; this method does not
    /// load them. Each Inactive exporter is stopped on the grid. Each Active exporter is started
    /// only if its invocation grid object is missing. Any start or stop failure throws and ends the
    /// loop, leaving earlier changes saved.
    /// </summary>
    public async Task<DataLayer.EfClasses.DataExporter[]> SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment)
    {
        if (deployment == null) throw new ArgumentNullException(nameof(deployment));

        if (string.IsNullOrWhiteSpace(deployment.AldatorConnectionString))
        {
            throw new ArgumentException("Deployment's AldaTor dataExporter string has not been configured.");
        }

        // This connection is used only for the existence check; start and stop open their own
        // connections.
        GridConnection conn = GridConnection.Connect(deployment.AldatorConnectionString);

        foreach (var dataExporter in deployment.DataExporters)
        {
            switch (dataExporter.Status)
            {
                case DataExporterStatus.Inactive:
                    await StopDataExporter(deployment, dataExporter);
                    break;
                case DataExporterStatus.Active:
                    // Check if data exporter is actually running in the AldaTor layer.
                    var invocationGridName = "__aldator_export_" + dataExporter.DataExporterName;

                    try
                    {
                        var invocationGridId = invocationGridName.ToInvocationGridId();
                        // The returned object is ignored; only ObjectNotFoundException changes the
                        // outcome, and any other exception propagates.
                        InvocationGridManager.RetrieveInvocationGridObject(conn, invocationGridId);
                    }
                    catch (ObjectNotFoundException)
                    {
                        await StartDataExporter(deployment, dataExporter);
                    }
                    break;
                default:
                    // Reached only for a status value other than Active or Inactive.
                    throw new ApplicationException(
                        $"Unrecognized dataExporter status: {dataExporter.Status}");
            }
        }
        // Returns the same tracked entities, with any statuses changed during this pass.
        return deployment.DataExporters.ToArray();
    }
    
    /// <summary>
    /// The public stop path uses this overload. It rejects an exporter already recorded as inactive
    /// with InvalidOperationException before connecting to the grid.
    /// </summary>
    private async Task StopDataExporter(DataLayer.EfClasses.Deployment deployment, string dataExporterName)
    {
        var dataExporter = GetDataExporterEntity(deployment, dataExporterName);

        if (dataExporter.Status == DataExporterStatus.Inactive)
        {
            throw new InvalidOperationException($"{dataExporterName} is not running within this deployment.");
        }
        
        if (dataExporter.DataExporterParameters == null)
        {
            await _context.Entry(dataExporter).Collection(d => d.DataExporterParameters).LoadAsync();
        }

        var conn = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);

        try
        {
            await DataExporterManager.StopExporterAsync(conn, dataExporter.DataExporterName);
        }
        catch (Exception e)
        {
            _logger.LogError($"Could not stop {dataExporter.DataExporterName} data exporter. {e.ToString()}");
            throw new ApplicationException($"Could not stop {dataExporter.DataExporterName} data exporter. {e.Message}", e);
        }

        dataExporter.Status = DataExporterStatus.Inactive;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Opens its own connection and builds a cache with string keys and byte[] values over the
    /// namespace "__aldator_export_data_" plus the exporter name, for example
    /// "__aldator_export_data_csv1". It then clears every entry in it.
    /// </summary>
    private async Task ClearDataExportNamespace(string aldatorConnectionString, string dataExportName)
    {
        var nameSpaceName = "__aldator_export_data_" + dataExportName;
        GridConnection conn = GridConnection.Connect(aldatorConnectionString);
        // LegacyStringKeyEncoder sets how string keys are encoded for this namespace.
        var cache = new CacheBuilder<string, byte[]>(nameSpaceName, conn).SetKeyEncoder(new LegacyStringKeyEncoder()).Build();
        await cache.ClearAsync();
    }

    public IEnumerable<string> GetAvailableExporterTypes()
    {
        // Lists the names of the definitions DataExporterManager reports; these names are the
        // values accepted as an exporter type by GetDataExporterParameters.
        return DataExporterManager.GetDataExporterDefinitions().Select(d => d.Name);
    }

    public IEnumerable<Modules.DataExporter.DataExporterParameterDetails> GetDataExporterParameters(string exporterType)
    {
        // Takes the first definition whose name equals exporterType ordinally; an unknown or null
        // type ends in ArgumentException.
        var definition = DataExporterManager.GetDataExporterDefinitions().FirstOrDefault(d => d.Name == exporterType);

        if (definition != null)
        {
            return definition.ParameterDetails;
        }

        throw new ArgumentException("Unsupported exporter type: " + exporterType);
    }
}
