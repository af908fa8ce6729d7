/*
 * Stores and reads per-deployment UI refresh interval settings by names or by
 * ExternalDeploymentKey. It also validates a settings object on its own and returns strings.
 */
using System.Collections.Generic;
namespace Aldator.Modules.WebService.ServiceLayer.UiSettings;

public interface IUiSettingsService
{
    void AddOrUpdateRefreshIntervals(string userName, string orgName, string deploymentName, RefreshIntervalSettingsDTO settings);
    void AddOrUpdateRefreshIntervals(string userName, ExternalDeploymentKey externalDeploymentKey, RefreshIntervalSettingsDTO settings);
    RefreshIntervalSettingsDTO GetRefreshIntervals(string userName, string orgName, string deploymentName);
    RefreshIntervalSettingsDTO GetRefreshIntervals(string userName, ExternalDeploymentKey externalDeploymentKey);
    /// <summary>
    /// Validation needs no user or deployment, only the settings themselves.
    /// </summary>
    IEnumerable<string> ValidateUiRefreshIntervalSettings(RefreshIntervalSettingsDTO settings);
}
