/*
 * Declares management of data exporters within a deployment. Most operations come in pairs: one
 * form names the deployment by organization and deployment name, the other by
 * ExternalDeploymentKey. The operations cover listing exporter types and their parameters, adding,
 * deleting, listing and reading exporters, starting and stopping them by name, and synchronizing a
 * deployment's exporters with the datagrid.
 */
using Aldator.Modules.DataExporter;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.DataExporter;

public interface IDataExporterService
{
    /// <summary>
    /// Lists exporter type names; each can be passed to GetDataExporterParameters.
    /// </summary>
    IEnumerable<string> GetAvailableExporterTypes();

    /// <summary>
    /// Describes the parameters a given exporter type accepts.
    /// </summary>
    IEnumerable<DataExporterParameterDetails> GetDataExporterParameters(string exporterType);
    /// <summary>
    /// Returns the stored EF DataExporter entity rather than the DataExporterDetails it was given.
    /// </summary>
    Task<Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter> AddNewDataExporter(string userName, string orgName,
        string deploymentName, DataExporterDetails newDataExporter);

    Task<Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter> AddNewDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, DataExporterDetails newDataExporter);

    Task DeleteDataExporter(string userName, string orgName, string deploymentName,
        string dataExporterName);

    Task DeleteDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName);

    IEnumerable<DataExporterDetails> GetAllDataExporters(string userName, string orgName, string deploymentName);

    IEnumerable<DataExporterDetails> GetAllDataExporters(string userName, ExternalDeploymentKey externalDeploymentKey);

    DataExporterDetails GetDataExporter(string userName, string orgName, string deploymentName, string dataExporterName);

    DataExporterDetails GetDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName);

    /// <summary>
    /// Returns only the names; use GetDataExporter to read one exporter's details.
    /// </summary>
    IEnumerable<string> GetDataExporterNames(string userName, string orgName, string deploymentName);

    IEnumerable<string> GetDataExporterNames(string userName, ExternalDeploymentKey externalDeploymentKey);

    Task StartDataExporter(string userName, string orgName, string deploymentName, string dataExporterName);
    Task StartDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName);

    Task StopDataExporter(string userName, string orgName, string deploymentName, string dataExporterName);
    Task StopDataExporter(string userName, ExternalDeploymentKey externalDeploymentKey, string dataExporterName);

    /// <summary>
    /// Takes the EF deployment entity directly instead of user and key, and returns the
    /// deployment's DataExporter entities as an array.
    /// </summary>
    Task<Aldator.Modules.WebService.DataLayer.EfClasses.DataExporter[]> SynchronizeDatagridAsync(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment);
}
