using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aldator.Modules.Abstractions;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.GridLogging;

using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

/// <summary>
/// Keeps a deployment's log messages in its grid, one object per message, and reads them back by
/// category, oldest first.
/// </summary>
public class GridLogger : DeploymentCrudService<AlertMessageDetails>, IGridLogger
{
    private readonly DeploymentService _deploymentService;

    public GridLogger(DeploymentService deploymentService) : base(deploymentService)
    {
        _deploymentService = deploymentService;
    }

    protected override string CacheName => "__aldator_grid_log";

    protected override string GetKeyForItem(AlertMessageDetails item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        return item.Id;
    }

    public Task LogAsync(string userName, string orgName, string deploymentName, AlertSeverity severity, string message, string category = "system")
        => LogAsync(_deploymentService.GetDeploymentEntity(userName, orgName, deploymentName), severity, message, category);

    public Task LogAsync(string userName, ExternalDeploymentKey externalDeploymentKey, AlertSeverity severity, string message, string category = "system")
        => LogAsync(_deploymentService.GetDeploymentEntity(userName, externalDeploymentKey), severity, message, category);

    public Task LogAsync(Deployment deployment, AlertSeverity severity, string message, string category = "system")
        => AddAsync(deployment, new AlertMessageDetails { Timestamp = DateTimeOffset.UtcNow, Severity = severity, Category = category, Message = message });

    public Task<IEnumerable<AlertMessageDetails>> GetLogHistoryAsync(string userName, string orgName, string deploymentName, DateTimeOffset? timestamp = null, string category = "system")
        => GetLogHistoryAsync(_deploymentService.GetDeploymentEntity(userName, orgName, deploymentName), timestamp, category);

    public Task<IEnumerable<AlertMessageDetails>> GetLogHistoryAsync(string userName, ExternalDeploymentKey externalDeploymentKey, DateTimeOffset? timestamp = null, string category = "system")
        => GetLogHistoryAsync(_deploymentService.GetDeploymentEntity(userName, externalDeploymentKey), timestamp, category);

    /// <summary>
    /// Returns the messages of the category logged at or after the timestamp (all of them when it is null).
    /// </summary>
    public async Task<IEnumerable<AlertMessageDetails>> GetLogHistoryAsync(Deployment deployment, DateTimeOffset? timestamp = null, string category = "system")
    {
        var messages = await GetAllAsync(deployment);
        return messages.Where(m => m.Category == category && (timestamp == null || m.Timestamp >= timestamp))
            .OrderBy(m => m.Timestamp)
            .ToList();
    }

    public Task ClearLogHistoryAsync(string userName, string orgName, string deploymentName, string category = "system")
        => ClearLogHistoryAsync(_deploymentService.GetDeploymentEntity(userName, orgName, deploymentName), category);

    public Task ClearLogHistoryAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string category = "system")
        => ClearLogHistoryAsync(_deploymentService.GetDeploymentEntity(userName, externalDeploymentKey), category);

    public async Task ClearLogHistoryAsync(Deployment deployment, string category = "system")
    {
        foreach (var message in await GetLogHistoryAsync(deployment, null, category))
        {
            await RemoveAsync(deployment, message.Id);
        }
    }
}
