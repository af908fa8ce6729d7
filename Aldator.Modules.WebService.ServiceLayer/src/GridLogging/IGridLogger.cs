/*
 * Writes, reads and clears severity-tagged log messages per deployment, each in three forms: by
 * names, by ExternalDeploymentKey, or by Deployment entity. Every method takes a category that
 * defaults to "system", so calls that omit it all pass that same category.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.Abstractions;
using Aldator.Modules.WebService.DataLayer.EfClasses;
namespace Aldator.Modules.WebService.ServiceLayer.GridLogging;

public interface IGridLogger
{
    Task LogAsync(string userName, string orgName, string deploymentName, AlertSeverity severity, string message, string category = "system");
    Task LogAsync(string userName, ExternalDeploymentKey externalDeploymentKey, AlertSeverity severity, string message, string category = "system");
    Task LogAsync(DataLayer.EfClasses.Deployment deployment, AlertSeverity severity, string message, string category = "system");
    /// <summary>
    /// The timestamp is optional and defaults to null, and the history comes back as
    /// AlertMessageDetails records.
    /// </summary>
    Task<IEnumerable<AlertMessageDetails>> GetLogHistoryAsync(string userName, string orgName, string deploymentName, DateTimeOffset? timestamp = null, string category = "system");
    Task<IEnumerable<AlertMessageDetails>> GetLogHistoryAsync(string userName, ExternalDeploymentKey externalDeploymentKey, DateTimeOffset? timestamp = null, string category = "system");
    Task<IEnumerable<AlertMessageDetails>> GetLogHistoryAsync(DataLayer.EfClasses.Deployment deployment, DateTimeOffset? timestamp = null, string category = "system");
    /// <summary>
    /// Clearing also takes a category, which is passed as "system" when omitted.
    /// </summary>
    Task ClearLogHistoryAsync(string userName, string orgName, string deploymentName, string category = "system");
    Task ClearLogHistoryAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string category = "system");
    Task ClearLogHistoryAsync(DataLayer.EfClasses.Deployment deployment, string category = "system");
}
