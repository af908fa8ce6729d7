/*
 * Manages a deployment's dashboard widgets and keeps the EF widget rows and the widget grid in
 * step. Each public overload first resolves the deployment through a DeploymentService built on
 * the shared DataContext and explicitly loads its Widgets with their DataExporters. It then hands
 * off to a deployment-based method that works on that in-memory collection. Adds and updates check
 * any Where clause against the model's schema properties and change the grid before they add or
 * modify the entity and save, so a validation or grid failure leaves the database unchanged.
 * Deletes stop the widget in the grid and clear its per-exporter cache entries before the row is
 * removed, and SynchronizeDatagridAsync starts in the grid only those stored widgets the grid does
 * not yet hold.
 */
using System.Data;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.ModuleSchema;

namespace Aldator.Modules.WebService.ServiceLayer.Widget
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Aldator.Modules.WebService.DataLayer.EfClasses;

    /// <summary>
    /// Back-end widget management service.
    /// </summary>
    public class WidgetService : IWidgetService
    {
        /// <summary>
        /// EF data context object.
        /// </summary>
        private readonly DataContext _context;

        /// <summary>
        /// Widget grid service.
        /// </summary>
        private readonly IWidgetGridService _widgetGridService;

        /// <summary>
        /// Schema query service object.
        /// </summary>
        private readonly IModuleSchemaService _moduleSchemaService;
        
        /// <summary>
        /// Logger instance.
        /// </summary>
        private readonly ILogger<WidgetService> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="WidgetService"/> class.
        /// </summary>
        /// <param name="dataContext">EF data context object.</param>
        /// <param name="widgetGridService">Widget grid service object.</param>
        /// <param name="moduleSchemaService">Schema query service object.</param>
        /// <param name="logger">Logging instance.</param>
        public WidgetService(DataContext dataContext, IWidgetGridService widgetGridService, IModuleSchemaService moduleSchemaService, ILogger<WidgetService> logger)
        {
            // Every operation shares this one context: the DeploymentService instances below are
            // built on it, so the deployment, its widgets and the exporters looked up later are
            // all tracked together and one SaveChanges call commits them.
            this._context = dataContext;
            this._widgetGridService = widgetGridService;
            this._moduleSchemaService = moduleSchemaService;
            this._logger = logger;
        }

        /// <summary>
        /// Gets the specified deployment entity from the database including its widget entities.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="orgName">Organization name.</param>
        /// <param name="deploymentName">Deployment name.</param>
        /// <returns>An EF deployment instance with all associated widget entities</returns>
        /// <exception cref="InvalidOperationException">If the deployment entity does not exist.</exception>
        private Deployment GetDeploymentWithWidgetEntities(string userName, string orgName, string deploymentName)
        {
            // Only userName and deploymentName are checked here; orgName is passed to
            // GetDeploymentEntity as given, even when null or empty.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }
            
            if (string.IsNullOrEmpty(deploymentName))
            {
                throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName));
            }
        
            // A new DeploymentService is built on this instance's context rather than injected, so
            // the deployment it returns is tracked by the same context that later saves widget
            // changes.
            DeploymentService deploymentService = new(this._context);
            var deployment = deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
            // Explicit loading: the Widgets collection of the tracked deployment is filled
            // together with each widget's DataExporters. Later name lookups, duplicate checks and
            // the exporter lists used by the mapping and delete code then run in memory on
            // deployment.Widgets and need no further query.
            this._context.Entry(deployment).Collection(d => d.Widgets).
                Query().
                Include(w => w.DataExporters).
                Load();
            // The returned deployment now carries its widgets, and callers depend on that; a
            // deployment loaded any other way would reach the widget methods with an unloaded
            // collection.
            return deployment;
        }
        
        /// <summary>
        /// Gets the specified deployment entity from the database including its widget entities using the deployment's connection string.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="externalDeploymentKey">External deployment key.</param>
        /// <returns>An EF deployment instance with all associated widget entities</returns>
        /// <exception cref="InvalidOperationException">If the deployment entity does not exist.</exception>
        private Deployment GetDeploymentWithWidgetEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            // The external-key overload checks only userName; the key itself goes to
            // GetDeploymentEntity without a check here.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }
        
            // As in the name-based overload, the service shares this context so the deployment and
            // the widgets loaded below stay tracked for later saves.
            DeploymentService deploymentService = new(this._context);
            var deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
            // Same explicit load as the other overload, with widgets and their DataExporters, so
            // both lookup paths give the widget methods identical in-memory data.
            this._context.Entry(deployment).Collection(d => d.Widgets).
                Query().
                Include(w => w.DataExporters).
                Load();
            return deployment;
        }

        /// <summary>
        /// Starts the processing of widget data.
        /// </summary>
        /// <param name="deployment">Dashboard's deployment object.</param>
        /// <param name="widget">Widget to start processing</param>
        private async Task StartWidgetAsync(Deployment deployment, WidgetDetails widget)
        {
            // Add widget information to the grid
            if (!(await this._widgetGridService.AddAsync(deployment, widget)))
            {
                // Used only by SynchronizeDatagridAsync. A false result from the grid is logged
                // with the widget name and turned into an ApplicationException, which faults the
                // Task.WhenAll that awaits it.
                this._logger.LogError("Could not add " + widget.WidgetName + " widget spec object to the data grid.");
                throw new ApplicationException("The AldaTor StreamServer data grid is temporarily unavailable.");
            }
        }
        
        /// <summary>
        /// Starts the processing of widget data.
        /// </summary>
        /// <param name="deployment">Dashboard's deployment object.</param>
        /// <param name="widget">Widget to start processing</param>
        private void StartWidget(Deployment deployment, WidgetDetails widget)
        {
            // Add widget information to the grid
            if (!(this._widgetGridService.Add(deployment, widget)))
            {
                // Blocking counterpart used by both AddNewWidget paths, the async one included.
                // Throwing here stops those methods before the entity is added to the deployment
                // or saved.
                this._logger.LogError("Could not add " + widget.WidgetName + " widget spec object to the data grid.");
                throw new ApplicationException("The AldaTor StreamServer data grid is temporarily unavailable.");
            }
        }

        /// <summary>
        /// Stops processing of the specified widget's data.
        /// </summary>
        /// <param name="deployment">Dashboard's deployment object.</param>
        /// <param name="widgetName">Name of the widget of which to stop processing.</param>
        private async Task StopWidget(Deployment deployment, string widgetName)
        {
            // Remove widget information from grid
            if (!(await this._widgetGridService.RemoveAsync(deployment, widgetName)))
            {
                // Unlike the start methods, a failed removal is only logged and nothing is thrown,
                // so DeleteWidget carries on and removes the database row even when the grid still
                // holds the widget.
                this._logger.LogError("Could not remove " + widgetName + " widget spec object from the data grid.");
            }
        }
        
        /// <inheritdoc/>
        public  Task<Widget> AddNewWidgetAsync(string userName, string orgName, string deploymentName, WidgetDetails newWidget)
        {
            // These wrappers are not async, so an ArgumentException or any other failure while
            // resolving the deployment is thrown directly to the caller instead of being placed in
            // the returned Task.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return AddNewWidgetAsync(deployment, newWidget);
        }
        
        /// <inheritdoc/>
        public  Task<Widget> AddNewWidgetAsync(string userName, ExternalDeploymentKey externalDeploymentKey, WidgetDetails newWidget)
        {
            // Same as the name-based wrapper, but the deployment is resolved from the external
            // key.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return AddNewWidgetAsync(deployment, newWidget);
        }
        
        /// <summary>
        /// Adds a new widget entity to the EF context and starts processing it.
        /// </summary>
        /// <param name="deployment">Deployment.</param>
        /// <param name="newWidget">New widget.</param>
        /// <returns>An EF widget.</returns>
        /// <exception cref="ArgumentNullException">If the widget argument is null.</exception>
        /// <exception cref="DuplicateNameException">If a widget already exists with the given name.</exception>
        /// <exception cref="ApplicationException">If there was an error querying the schema to
        /// determine the widget fields' types.</exception>
        public async Task<Widget> AddNewWidgetAsync(Deployment deployment, WidgetDetails newWidget)
        {
            // Checked before the duplicate lookup, which would otherwise fail on
            // newWidget.WidgetName.
            if (newWidget == null)
            {
                throw new ArgumentNullException(nameof(newWidget));
            }

            // Make sure widget does not already exist
            if (deployment.Widgets.SingleOrDefault(w => w.WidgetName == newWidget.WidgetName) != null)
            {
                // Names are compared with string ==, which is ordinal and case-sensitive, so
                // "Sales" and "sales" count as different widgets. SingleOrDefault also throws
                // InvalidOperationException if two stored widgets already share the name.
                throw new DuplicateNameException(
                    "A widget named " + newWidget.WidgetName + " already exists within this deployment.");
            }
            
            // Where?.Any() == true is false for both a null and an empty Where, so schema
            // validation runs only when the widget has at least one condition. The properties are
            // fetched for newWidget.ModelName.
            if (newWidget.Where?.Any() == true)
            {
                var whereProperties = 
                    await _moduleSchemaService.GetPropertiesAsync(deployment, newWidget.ModelName);
                // The value returned by GetWherePropertyTypes is discarded. Only its
                // KeyNotFoundException is used, rewrapped as an ApplicationException that names
                // the model and keeps the original as InnerException.
                try
                {
                    //if this succeeds, it guarantees that all the properties exist in the schema
                    newWidget.Where.GetWherePropertyTypes(whereProperties);
                }
                catch (KeyNotFoundException ex)
                {
                    throw new ApplicationException("Could not retrieve schema type information for model "
                                                  + newWidget.ModelName, ex);
                }

                // Any collected type errors are joined with single spaces into one exception
                // message. A null errors result fails the pattern and counts as success, the same
                // as an empty one.
                var errors = newWidget.Where.EnsureTypeCorrectnessForWhereClauseValues(whereProperties);
                if (errors is { Count: > 0 })
                {
                    throw new ApplicationException(string.Join(' ', errors));
                }
            }

            // WhereClause is serialized even when Where is null. Json.NET then stores the text
            // "null", which the read paths see as non-empty and deserialize back to a null
            // WhereStatement, so a widget without conditions round-trips as null.
            Widget efWidget = new()
            {
                WidgetName = newWidget.WidgetName,
                ModelName = newWidget.ModelName,
                ChartType = newWidget.ChartType,
                StateField = newWidget.StateField,
                AggregateFunctionType = newWidget.AggregateFunctionType,
                GroupByField = newWidget.GroupByField,
                DisplayWidth = newWidget.DisplayWidth,
                DisplayIndex = newWidget.DisplayIndex,
                DisplayRow = newWidget.DisplayRow,
                RowSize = newWidget.RowSize,
                AIGenerated = newWidget.AIGenerated,
                AnomalyDetectionEnabled = newWidget.AnomalyDetectionEnabled,
                MaxAnomalyDataPoints = newWidget.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = newWidget.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = newWidget.LastAnomalyCaptureTime,
                WhereClause = JsonConvert.SerializeObject(newWidget.Where),
                AnomalyPrompt = newWidget.AnomalyPrompt,
            };

            // Exporter names are looked up one at a time in the context's DataExporters set, with
            // one query per name. Unknown names are silently skipped: ExportTo ["a", "missing"]
            // with only "a" stored links one exporter. Two stored exporters with the same name
            // make SingleOrDefault throw.
            if (newWidget.ExportTo?.Any() == true)
            {
                // The list is sized to the number of requested names; it may end up shorter when
                // names are skipped.
                efWidget.DataExporters = new List<DataExporter>(newWidget.ExportTo.Count());
                foreach (var dataExporter in newWidget.ExportTo)
                {
                    var entity = this._context.DataExporters.SingleOrDefault(d => d.DataExporterName == dataExporter);
                    if (entity != null)
                    {
                        efWidget.DataExporters.Add(entity);
                    }
                }
            }
            
            // The grid is started before the entity joins the deployment and is saved. If the grid
            // rejects the widget, StartWidget throws and the new Widget is never added to the
            // context.
            StartWidget(deployment, newWidget);
            // Adding through the tracked deployment's collection is what makes EF insert the row
            // and link it to this deployment on save.
            deployment.Widgets.Add(efWidget);
            // Commits the new widget row together with its exporter links in one save.
            await this._context.SaveChangesAsync();

            // The returned entity is the one the context tracks after the save.
            return efWidget;
        }
        
        /// <inheritdoc/>
        public  Widget AddNewWidget(string userName, ExternalDeploymentKey externalDeploymentKey, WidgetDetails newWidget)
        {
            // Only an external-key form exists for the blocking add; it resolves the deployment
            // the same way as the async overloads.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return AddNewWidget(deployment, newWidget);
        }
        
        /// <summary>
        /// Adds a new widget entity to the EF context and starts processing it.
        /// </summary>
        /// <param name="deployment">Deployment.</param>
        /// <param name="newWidget">New widget.</param>
        /// <returns>An EF widget.</returns>
        /// <exception cref="ArgumentNullException">If the widget argument is null.</exception>
        /// <exception cref="DuplicateNameException">If a widget already exists with the given name.</exception>
        /// <exception cref="ApplicationException">If there was an error querying the schema to
        /// determine the widget fields' types.</exception>
        private Widget AddNewWidget(Deployment deployment, WidgetDetails newWidget)
        {
            // Mirrors AddNewWidgetAsync step for step, but uses the blocking schema lookup and
            // SaveChanges; a change to the validation or field mapping has to be made in both.
            if (newWidget == null)
            {
                throw new ArgumentNullException(nameof(newWidget));
            }

            // Make sure widget does not already exist
            if (deployment.Widgets.SingleOrDefault(w => w.WidgetName == newWidget.WidgetName) != null)
            {
                // Same case-sensitive duplicate check as the async path, and likewise throws if
                // two stored widgets already share the name.
                throw new DuplicateNameException(
                    "A widget named " + newWidget.WidgetName + " already exists within this deployment.");
            }
            
            // Validation runs only when Where is non-null and has at least one condition.
            if (newWidget.Where?.Any() == true)
            {
                // Blocking schema lookup for the widget's model; the async path awaits
                // GetPropertiesAsync instead.
                var whereProperties = 
                    _moduleSchemaService.GetProperties(deployment, newWidget.ModelName);
                try
                {
                    //if this succeeds, it guarantees that all the properties exist in the schema
                    newWidget.Where.GetWherePropertyTypes(whereProperties);
                }
                catch (KeyNotFoundException ex)
                {
                    // The missing-property KeyNotFoundException is rewrapped with the model name
                    // and kept as the inner exception.
                    throw new ApplicationException("Could not retrieve schema type information for model "
                                                  + newWidget.ModelName, ex);
                }

                // The errors are joined with spaces into one message; a null or empty result lets
                // the add continue.
                var errors = newWidget.Where.EnsureTypeCorrectnessForWhereClauseValues(whereProperties);
                if (errors is { Count: > 0 })
                {
                    throw new ApplicationException(string.Join(' ', errors));
                }
            }

            // Same field mapping as the async add. A null Where is stored as the JSON text "null".
            Widget efWidget = new()
            {
                WidgetName = newWidget.WidgetName,
                ModelName = newWidget.ModelName,
                ChartType = newWidget.ChartType,
                StateField = newWidget.StateField,
                AggregateFunctionType = newWidget.AggregateFunctionType,
                GroupByField = newWidget.GroupByField,
                DisplayWidth = newWidget.DisplayWidth,
                DisplayIndex = newWidget.DisplayIndex,
                DisplayRow = newWidget.DisplayRow,
                RowSize = newWidget.RowSize,
                AIGenerated = newWidget.AIGenerated,
                AnomalyDetectionEnabled = newWidget.AnomalyDetectionEnabled,
                LastAnomalyCaptureTime = newWidget.LastAnomalyCaptureTime,
                MaxAnomalyDataPoints = newWidget.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = newWidget.SaveAnomalyDataIntervalSec,
                WhereClause = JsonConvert.SerializeObject(newWidget.Where),
                AnomalyPrompt = newWidget.AnomalyPrompt,
            };

            // Unknown exporter names are skipped without error, exactly as in the async add.
            if (newWidget.ExportTo?.Any() == true)
            {
                efWidget.DataExporters = new List<DataExporter>(newWidget.ExportTo.Count());
                foreach (var dataExporter in newWidget.ExportTo)
                {
                    var entity = this._context.DataExporters.SingleOrDefault(d => d.DataExporterName == dataExporter);
                    if (entity != null)
                    {
                        efWidget.DataExporters.Add(entity);
                    }
                }
            }
            
            // The grid is started before the entity is added, so a grid failure throws before
            // anything reaches the context.
            StartWidget(deployment, newWidget);
            deployment.Widgets.Add(efWidget);
            // A blocking save commits the widget and its exporter links.
            this._context.SaveChanges();

            return efWidget;
        }

        /// <inheritdoc/>
        public Task DeleteWidget(string userName, string orgName, string deploymentName, string widgetName)
        {
            // Deployment resolution errors are thrown straight from this call rather than through
            // the returned Task.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return DeleteWidget(deployment, widgetName);
        }
        
        /// <inheritdoc/>
        public Task DeleteWidget(string userName, ExternalDeploymentKey externalDeploymentKey, string widgetName)
        {
            // External-key form of the delete; it resolves the deployment and then delegates.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return DeleteWidget(deployment, widgetName);
        }
        
        /// <summary>
        /// Deletes a widget.
        /// </summary>
        /// <param name="deployment">Deployment.</param>
        /// <param name="widgetName">Name of the widget to remove.</param>
        /// <exception cref="KeyNotFoundException">If the widget does not exist.</exception>
        private async Task DeleteWidget(Deployment deployment, string widgetName)
        {
            // Find the widget entity with the given name
            var widgetToDelete = deployment.Widgets.SingleOrDefault(w => w.WidgetName == widgetName);
            // Deleting a name that is not stored throws KeyNotFoundException before the grid is
            // touched.
            if (widgetToDelete == null)
            {
                throw new KeyNotFoundException("Widget '" + widgetName + "' does not exist");
            }

            // Grid removal comes first and never throws, so a grid that is down cannot block the
            // database delete.
            await StopWidget(deployment, widgetToDelete.WidgetName);
            // For each linked exporter, the widget's entry is removed from that exporter's grid
            // cache, using the deployment's AldaTor connection string. The loop runs before the
            // entity is removed, while widgetToDelete.DataExporters is still populated.
            if (widgetToDelete.DataExporters?.Any() == true)
            {
                foreach (var dataExport in widgetToDelete.DataExporters)
                {
                    // Removals run one after another, and each one opens its own grid connection.
                    await this.RemoveWidgetDataExportObject(
                        deployment.AldatorConnectionString, dataExport.DataExporterName, widgetName);
                }
            }
            
            // Remove widget entity
            this._context.Remove(widgetToDelete);

            // Commit the yet-to-be-committed changes in our shared context.
            await this._context.SaveChangesAsync();
        }

        /// <inheritdoc/>
        public WidgetDetails GetWidget(string userName, string orgName, string deploymentName, string widgetName)
        {
            // Resolves the deployment by user, organization and deployment name, then maps the
            // single widget.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return GetWidget(deployment, widgetName);
        }
        
        /// <inheritdoc/>
        public WidgetDetails GetWidget(string userName, ExternalDeploymentKey externalDeploymentKey, string widgetName)
        {
            // External-key variant; the deployment is resolved before the widget lookup.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return GetWidget(deployment, widgetName);
        }

        /// <summary>
        /// Gets specified widget.
        /// </summary>
        /// <param name="deployment">Deployment.</param>
        /// <param name="widgetName">Widget name.</param>
        /// <returns>Widget object.</returns>
        /// <exception cref="KeyNotFoundException">If the widget does not exist.</exception>
        private WidgetDetails GetWidget(Deployment deployment, string widgetName)
        {
            // Find the widget entity with the given name
            var widget = deployment.Widgets.SingleOrDefault(w => w.WidgetName == widgetName);
            // Lookup is by exact, case-sensitive name; no match throws KeyNotFoundException.
            if (widget == null)
            {
                throw new KeyNotFoundException("Widget '" + widgetName + "' does not exist");
            }

            // Builds the outward WidgetDetails from the entity. An empty or null WhereClause gives
            // a null Where, and the stored text "null" deserializes to null as well. ExportTo is a
            // deferred Select over the entity's exporter collection, so it reflects that
            // collection at the moment it is enumerated. It is empty when the widget has no
            // exporters or the collection is null.
            WidgetDetails result = new ()
            {
                WidgetName = widget.WidgetName, 
                ModelName = widget.ModelName, 
                ChartType = widget.ChartType, 
                StateField = widget.StateField,
                AggregateFunctionType = widget.AggregateFunctionType,
                GroupByField = widget.GroupByField,
                DisplayWidth = widget.DisplayWidth,
                DisplayIndex = widget.DisplayIndex,
                DisplayRow = widget.DisplayRow,
                RowSize = widget.RowSize,
                AIGenerated = widget.AIGenerated,
                AnomalyDetectionEnabled = widget.AnomalyDetectionEnabled,
                MaxAnomalyDataPoints = widget.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = widget.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = widget.LastAnomalyCaptureTime,
                Where = !string.IsNullOrEmpty(widget.WhereClause)
                    ? JsonConvert.DeserializeObject<WhereStatement>(widget.WhereClause)
                    : null,
                ExportTo = widget.DataExporters?.Any() == true
                    ? widget.DataExporters.Select(x => x.DataExporterName)
                    : Enumerable.Empty<string>(),
                AnomalyPrompt = widget.AnomalyPrompt,
            };

            // The result is a new object, so changing it does not touch the tracked entity.
            return result;
        }

        /// <inheritdoc/>
        public IEnumerable<WidgetDetails> GetAllWidgets(string userName, string orgName, string deploymentName)
        {
            // Because the target is an iterator, only deployment resolution runs at call time;
            // widget mapping waits until the result is enumerated.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return GetAllWidgets(deployment);
        }
        
        /// <inheritdoc/>
        public IEnumerable<WidgetDetails> GetAllWidgets(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            // External-key variant of the lazy widget listing.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return GetAllWidgets(deployment);
        }
        
        /// <inheritdoc/>
        public IEnumerable<WidgetDetails> GetAllWidgets(Deployment deployment)
        {
            // Because of yield return, this body runs only when the caller enumerates the result,
            // and each enumeration builds fresh WidgetDetails objects from deployment.Widgets as
            // it is at that moment. SynchronizeDatagridAsync relies on this when no list is
            // supplied.
            foreach (var widget in deployment.Widgets)
            {
                // Field-for-field the same mapping as GetWidget, including the "null" WhereClause
                // and empty-ExportTo handling.
                WidgetDetails result = new ()
                {
                    WidgetName = widget.WidgetName, 
                    ModelName = widget.ModelName, 
                    ChartType = widget.ChartType, 
                    StateField = widget.StateField,
                    AggregateFunctionType = widget.AggregateFunctionType,
                    GroupByField = widget.GroupByField,
                    DisplayWidth = widget.DisplayWidth,
                    DisplayIndex = widget.DisplayIndex,
                    DisplayRow = widget.DisplayRow,
                    RowSize = widget.RowSize,
                    AIGenerated = widget.AIGenerated,
                    AnomalyDetectionEnabled = widget.AnomalyDetectionEnabled,
                    MaxAnomalyDataPoints = widget.MaxAnomalyDataPoints,
                    SaveAnomalyDataIntervalSec = widget.SaveAnomalyDataIntervalSec,
                    LastAnomalyCaptureTime = widget.LastAnomalyCaptureTime,
                    Where = !string.IsNullOrEmpty(widget.WhereClause)
                        ? JsonConvert.DeserializeObject<WhereStatement>(widget.WhereClause)
                        : null,
                    ExportTo = widget.DataExporters?.Any() == true
                        ? widget.DataExporters.Select(x => x.DataExporterName)
                        : Enumerable.Empty<string>(),
                    AnomalyPrompt = widget.AnomalyPrompt,
                };

                // Each widget is handed out as soon as it is mapped, with no list built first.
                yield return result;
            }
        }
        
        /// <inheritdoc/>
        public Task UpdateWidget(string userName, string orgName, string deploymentName, WidgetDetails widget)
        {
            // Resolves the deployment synchronously, then returns the update task.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return UpdateWidget(deployment, widget);
        }
        
        /// <inheritdoc/>
        public Task UpdateWidget(string userName, ExternalDeploymentKey externalDeploymentKey, WidgetDetails widget)
        {
            // External-key form of the update.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return UpdateWidget(deployment, widget);
        }
        
        /// <summary>
        /// Updates details of the given widget
        /// </summary>
        /// <param name="deployment">Deployment.</param>
        /// <param name="widget">The widget object with updated details.</param>
        /// <exception cref="KeyNotFoundException">If the widget does not exist.</exception>
        /// <exception cref="ArgumentNullException">If the widget object is null.</exception>
        /// <exception cref="ApplicationException">If the data grid cannot complete the operation.</exception>
        private async Task UpdateWidget(Deployment deployment, WidgetDetails widget)
        {
            // Checked before the name lookup, which reads widget.WidgetName.
            if (widget == null)
            {
                throw new ArgumentNullException(nameof(widget));
            }

            // Find the widget entity with the given name
            var efWidget = deployment.Widgets.SingleOrDefault(w => w.WidgetName == widget.WidgetName);
            // The widget is found by its current name, and WidgetName is never assigned below, so
            // an update cannot rename a widget. Sending a new name gives KeyNotFoundException.
            if (efWidget == null)
            {
                throw new KeyNotFoundException("Widget '" + widget.WidgetName + "' does not exist");
            }

            // Same schema validation as the add paths; it runs only when the new Where has at
            // least one condition.
            if (widget.Where?.Any() == true)
            {
                var whereProperties = 
                    await _moduleSchemaService.GetPropertiesAsync(deployment, widget.ModelName);
                
                try
                {
                    //if this succeeds, it guarantees that all the properties exist in the schema
                    widget.Where.GetWherePropertyTypes(whereProperties);
                }
                catch (KeyNotFoundException ex)
                {
                    // A Where property missing from the model's schema becomes an
                    // ApplicationException naming the model.
                    throw new ApplicationException("Could not retrieve schema type information for model " + widget.ModelName , ex);
                }
        
                // Type errors in the Where values are joined into a single message and abort the
                // update before the grid is called.
                var errors = widget.Where.EnsureTypeCorrectnessForWhereClauseValues(whereProperties);
                if (errors is { Count: > 0 })
                {
                    throw new ApplicationException(string.Join(' ', errors));
                }
            }
            
            // The grid is updated before any entity field changes. A grid failure is logged and
            // thrown with the entity untouched, so nothing is left for a later save to commit.
            if (!(await this._widgetGridService.UpdateAsync(deployment, widget)))
            {
                this._logger.LogError("Could not update " + widget.WidgetName + " widget spec object in the data grid.");
                throw new ApplicationException("The AldaTor data grid was unable to complete the operation.");
            }

            // Every stored field except WidgetName is overwritten from the incoming details,
            // including the display and anomaly settings. A value the caller leaves at its default
            // replaces the stored one.
            efWidget.ModelName = widget.ModelName;
            efWidget.ChartType = widget.ChartType;
            efWidget.StateField = widget.StateField;
            efWidget.AggregateFunctionType = widget.AggregateFunctionType;
            efWidget.GroupByField = widget.GroupByField;
            efWidget.DisplayWidth = widget.DisplayWidth;
            efWidget.DisplayIndex = widget.DisplayIndex;
            efWidget.DisplayRow = widget.DisplayRow;
            efWidget.RowSize = widget.RowSize;
            efWidget.AIGenerated = widget.AIGenerated;
            // A null Where is stored as the JSON text "null", which the read paths turn back into
            // null.
            efWidget.WhereClause = JsonConvert.SerializeObject(widget.Where);
            efWidget.AnomalyDetectionEnabled = widget.AnomalyDetectionEnabled;
            efWidget.MaxAnomalyDataPoints = widget.MaxAnomalyDataPoints;
            efWidget.SaveAnomalyDataIntervalSec = widget.SaveAnomalyDataIntervalSec;
            efWidget.LastAnomalyCaptureTime = widget.LastAnomalyCaptureTime;
            efWidget.AnomalyPrompt = widget.AnomalyPrompt;

            // Exporter links are replaced as a whole rather than merged. A widget linked to [a, b]
            // and updated with ExportTo [b, c], where no exporter "c" exists, ends up linked only
            // to [b].
            efWidget.DataExporters?.Clear();
            if (widget.ExportTo?.Any() == true)
            {
                foreach (var dataExporter in widget.ExportTo)
                {
                    // Each name is looked up separately in the context's DataExporters; names that
                    // are not found are skipped without error.
                    var entity = this._context.DataExporters.SingleOrDefault(d => d.DataExporterName == dataExporter);
                    if (entity != null)
                    {
                        efWidget.DataExporters.Add(entity);
                    }
                }
            }

            // Commits the field changes and the rebuilt exporter links together.
            await this._context.SaveChangesAsync();
        }

        /// <inheritdoc/>
        public List<WidgetDetails> GetWidgets(string userName, string orgName, string deploymentName,
            string dataExportName)
        {
            // Resolves the deployment by names, then filters its widgets by exporter.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return GetWidgets(deployment, dataExportName);
        }
        
        /// <inheritdoc/>
        public List<WidgetDetails> GetWidgets(string userName, ExternalDeploymentKey externalDeploymentKey,
            string dataExportName)
        {
            // External-key variant of the exporter filter.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return GetWidgets(deployment, dataExportName);
        }

        /// <summary>
        /// Gets all widgets that uses the specified data exporter.
        /// </summary>
        /// <param name="deployment">DEployment object.</param>
        /// <param name="dataExporterName">Data exporter name.</param>
        /// <returns>List of widget details objects.</returns>
        private List<WidgetDetails> GetWidgets(Deployment deployment, string dataExporterName)
        {
            // Enumerable.Where returns a sequence rather than null, so the list is created in
            // every call, and an exporter used by no widget yields an empty list.
            List<WidgetDetails> result = null;
            // Matching uses CompareOrdinal, so the exporter name must match exactly, case
            // included. It relies on each widget's DataExporters having been loaded by the Include
            // in GetDeploymentWithWidgetEntities.
            var widgets = deployment.Widgets
                .Where(widget => widget.DataExporters.Any(exp => string.CompareOrdinal(exp.DataExporterName, dataExporterName) == 0));
            if (widgets != null)
            {
                result = new List<WidgetDetails>();
                foreach (var widget in widgets)
                {
                    // Same mapping as GetWidget and GetAllWidgets; a change to the WidgetDetails
                    // fields needs all three copies updated.
                    WidgetDetails details = new()
                    {
                        WidgetName = widget.WidgetName, 
                        ModelName = widget.ModelName,
                        ChartType = widget.ChartType,
                        StateField = widget.StateField, 
                        AggregateFunctionType = widget.AggregateFunctionType,
                        GroupByField = widget.GroupByField,
                        DisplayWidth = widget.DisplayWidth,
                        DisplayIndex = widget.DisplayIndex,
                        DisplayRow = widget.DisplayRow,
                        RowSize = widget.RowSize,
                        AIGenerated = widget.AIGenerated,
                        AnomalyDetectionEnabled = widget.AnomalyDetectionEnabled,
                        MaxAnomalyDataPoints = widget.MaxAnomalyDataPoints,
                        SaveAnomalyDataIntervalSec = widget.SaveAnomalyDataIntervalSec,
                        LastAnomalyCaptureTime = widget.LastAnomalyCaptureTime,
                        Where = !string.IsNullOrEmpty(widget.WhereClause)
                            ? JsonConvert.DeserializeObject<WhereStatement>(widget.WhereClause)
                            : null,
                        ExportTo = widget.DataExporters?.Any() == true
                            ? widget.DataExporters.Select(x => x.DataExporterName)
                            : Enumerable.Empty<string>(),
                        AnomalyPrompt = widget.AnomalyPrompt,
                    };
                    // Widgets are added in the order deployment.Widgets yields them.
                    result.Add(details);
                }
            }
            // The list is fully built here, unlike the lazy GetAllWidgets.
            return result;
        }

        /// <inheritdoc/>
        public Task SynchronizeDatagridAsync(string userName, string orgName, string deploymentName)
        {
            // Resolution runs first, and its errors are thrown directly to the caller.
            var deployment = GetDeploymentWithWidgetEntities(userName, orgName, deploymentName);
            return SynchronizeDatagridAsync(deployment);
        }
        
        /// <inheritdoc/>
        public Task SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            // External-key form without a supplied widget list, so the stored widgets are used.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return SynchronizeDatagridAsync(deployment);
        }
        
        /// <inheritdoc/>
        public Task SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey, IEnumerable<WidgetDetails> dbWidgets)
        {
            // Lets a caller supply the widget set to synchronize instead of the stored widgets of
            // the resolved deployment.
            var deployment = GetDeploymentWithWidgetEntities(userName, externalDeploymentKey);
            return SynchronizeDatagridAsync(deployment, dbWidgets);
        }

        /// <inheritdoc/>
        public async Task SynchronizeDatagridAsync(Deployment deployment)
        {
            // Passing null selects the stored widgets of the deployment as the source.
            await SynchronizeDatagridAsync(deployment, null);
        }
        
        /// <inheritdoc/>
        public async Task SynchronizeDatagridAsync(Deployment deployment, IEnumerable<WidgetDetails> dbWidgets)
        {
            // Both checks run before any grid call, so a deployment without an AldaTor connection
            // string fails fast with ArgumentException.
            if (deployment == null)
            {
                throw new ArgumentNullException(nameof(deployment));
            }

            if (string.IsNullOrWhiteSpace(deployment.AldatorConnectionString))
            {
                throw new ArgumentException("Deployment's AldaTor connection string has not been configured.");
            }

            if (dbWidgets == null)
            {
                // Falls back to the lazy GetAllWidgets, which is enumerated once by the Where and
                // Select below.
                dbWidgets = GetAllWidgets(deployment);
            }
        
            // Only widgets whose name is missing from the grid keys are started; widgets already
            // present are not refreshed, and grid keys with no matching widget are left alone.
            // With stored widgets {A, B, C} and grid keys {B}, A and C are started at the same
            // time. Task.WhenAll waits for every start, and if any fails the await throws with the
            // failure.
            var gridWidgets = await this._widgetGridService.GetKeysAsync(deployment);
            await Task.WhenAll(
                dbWidgets
                    .Where(widget => !gridWidgets.Contains(widget.WidgetName))
                    .Select(async widget => await this.StartWidgetAsync(deployment, widget)));
        }

        #region AldaTor Data Grid Operations

        /// <summary>
        /// Removes a data export object from the data grid.
        /// </summary>
        /// <param name="aldatorConnectionString">AldaTor connectio string.</param>
        /// <param name="dataExportName">Data export name.</param>
        /// <param name="widgetName">Name of the widget whose export object to remove.</param>
        private async Task RemoveWidgetDataExportObject(string aldatorConnectionString, string dataExportName, string widgetName)
        {
            // Each exporter has its own grid cache whose name is this fixed prefix followed by the
            // exporter name, and entries in it are keyed by widget name.
            string cacheName = "__aldator_export_data_" + dataExportName;
            // A connection is made on every call from the deployment's connection string, so
            // deleting a widget with three exporters connects three times.
            GridConnection connection = GridConnection.Connect(aldatorConnectionString);
            // The cache handle is built with string keys, matching the widget-name key used for
            // the removal below.
            var cache = new CacheBuilder<string, object>(cacheName, connection).Build();
            // Only this widget's entry is removed; the exporter's other widgets keep their entries
            // in the same cache.
            await cache.RemoveAsync(widgetName);
        }
        #endregion
    }
}
