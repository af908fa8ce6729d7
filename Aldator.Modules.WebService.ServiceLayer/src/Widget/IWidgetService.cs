using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Widget;

using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

/// <summary>
/// Interface for widgets.
/// </summary>
public interface IWidgetService
{
    /// <summary>
    /// Adds a new widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <param name="newWidget">Data for the new widget.</param>
    /// <returns>The added entry.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    /// <exception cref="AlreadyAddedException">if already added.</exception>
    Task<DataLayer.EfClasses.Widget> AddNewWidgetAsync(string userName, string orgName, string deploymentName, WidgetDetails newWidget);

    /// <summary>
    /// Adds a new widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="newWidget">Data for the new widget.</param>
    /// <returns>The added entry.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    /// <exception cref="AlreadyAddedException">if already added.</exception>
    Task<DataLayer.EfClasses.Widget> AddNewWidgetAsync(string userName, ExternalDeploymentKey externalDeploymentKey, WidgetDetails newWidget);

    /// <summary>
    /// Adds a new widget to a deployment whose widgets are loaded.
    /// </summary>
    Task<DataLayer.EfClasses.Widget> AddNewWidgetAsync(Deployment deployment, WidgetDetails newWidget);

    /// <summary>
    /// Adds a new widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="newWidget">Data for the new widget.</param>
    /// <returns>The added entry.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    /// <exception cref="AlreadyAddedException">if already added.</exception>
    DataLayer.EfClasses.Widget AddNewWidget(string userName, ExternalDeploymentKey externalDeploymentKey, WidgetDetails newWidget);

    /// <summary>
    /// Delete widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <param name="widgetName">Widget name.</param>
    /// <returns>Asynchronous task.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    Task DeleteWidget(string userName, string orgName, string deploymentName, string widgetName);

    /// <summary>
    /// Delete widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="widgetName">Widget name.</param>
    /// <returns>Asynchronous task.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    Task DeleteWidget(string userName, ExternalDeploymentKey externalDeploymentKey, string widgetName);

    /// <summary>
    /// Gets all widgets.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <returns>All widgets.</returns>
    IEnumerable<WidgetDetails> GetAllWidgets(string userName, string orgName, string deploymentName);

    /// <summary>
    /// Gets all widgets.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <returns>All widgets.</returns>
    IEnumerable<WidgetDetails> GetAllWidgets(string userName, ExternalDeploymentKey externalDeploymentKey);

    /// <summary>
    /// Gets all widgets.
    /// </summary>
    /// <param name="deployment">The deployment.</param>
    /// <returns>All widgets.</returns>
    IEnumerable<WidgetDetails> GetAllWidgets(Deployment deployment);

    /// <summary>
    /// Gets the widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <param name="widgetName">Widget name.</param>
    /// <returns>The widget. May be null.</returns>
    WidgetDetails GetWidget(string userName, string orgName, string deploymentName, string widgetName);

    /// <summary>
    /// Gets the widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="widgetName">Widget name.</param>
    /// <returns>The widget. May be null.</returns>
    WidgetDetails GetWidget(string userName, ExternalDeploymentKey externalDeploymentKey, string widgetName);

    /// <summary>
    /// Gets the widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <param name="dataExportName">Data export name.</param>
    /// <returns>The widget. May be null.</returns>
    List<WidgetDetails> GetWidgets(string userName, string orgName, string deploymentName, string dataExportName);

    /// <summary>
    /// Gets the widget.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="dataExportName">Data export name.</param>
    /// <returns>The widget. May be null.</returns>
    List<WidgetDetails> GetWidgets(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExportName);

    /// <summary>
    /// Synchronize widgets in database with widgets in datagrid.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <returns>Asynchronous task.</returns>
    Task SynchronizeDatagridAsync(string userName, string orgName, string deploymentName);

    /// <summary>
    /// Synchronize widgets in database with widgets in datagrid.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <returns>Asynchronous task.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    Task SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey);

    /// <summary>
    /// Synchronize widgets in database with widgets in datagrid.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="dbWidgets">Widgets in database.</param>
    /// <returns>Asynchronous task.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    Task SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey, IEnumerable<WidgetDetails> dbWidgets);

    /// <summary>
    /// Synchronize widgets in database with widgets in datagrid.
    /// </summary>
    /// <param name="deployment">The deployment.</param>
    /// <returns>Asynchronous task.</returns>
    Task SynchronizeDatagridAsync(Deployment deployment);

    /// <summary>
    /// Update an existing widget with new options but without change its name.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="orgName">Organization name.</param>
    /// <param name="deploymentName">Deployment name.</param>
    /// <param name="widget">The widget that holds the updated parameters for an existing widget.</param>
    /// <returns>Asynchronous task.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    Task UpdateWidget(string userName, string orgName, string deploymentName, WidgetDetails widget);

    /// <summary>
    /// Update an existing widget with new options but without change its name.
    /// </summary>
    /// <param name="userName">Id of caller.</param>
    /// <param name="externalDeploymentKey">External key for the deployment.</param>
    /// <param name="widget">The widget that holds the updated parameters for an existing widget.</param>
    /// <returns>Asynchronous task.</returns>
    /// <exception cref="ValidationException">if data is incorrect.</exception>
    Task UpdateWidget(string userName, ExternalDeploymentKey externalDeploymentKey, WidgetDetails widget);
}
