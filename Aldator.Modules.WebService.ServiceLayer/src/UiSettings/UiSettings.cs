using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Modules.WebService.ServiceLayer.UiSettings
{
    /// <summary>
    /// Used to pass time durations in ms to client.
    /// </summary>
    public class RefreshIntervalSettingsDTO
    {
        public RefreshIntervalSettingsDTO()
        {
            QueryResultsMapIntervalInMilliseconds = 5000;
            QueryResultsTableIntervalInMilliseconds = 5000;
            SimulationIntervalInMilliseconds = 3000;
            DashboardIntervalInMilliseconds = 5000;
            DefaultIntervalInMilliseconds = 5000;
        }
        public int QueryResultsMapIntervalInMilliseconds { get; set; }
        public int QueryResultsTableIntervalInMilliseconds { get; set; }
        public int DashboardIntervalInMilliseconds { get; set; }
        public int SimulationIntervalInMilliseconds { get; set; }
        public int DefaultIntervalInMilliseconds { get; set; }
    }

    public class UiSettingsService : IUiSettingsService
    {

        private DataContext _context;

        public UiSettingsService(DataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Adds or updates specific deployment UI settings where deployment
        /// is identified by deployment name.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="orgName"></param>
        /// <param name="deploymentName"></param>
        public void AddOrUpdateRefreshIntervals(string userName, string orgName, string deploymentName, RefreshIntervalSettingsDTO settings)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);
            AddOrUpdateSettings(deployment, settings);
        }

        /// <summary>
        /// Adds or updates specific deployment UI settings where deployment
        /// is identified by external deployment key.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        public void AddOrUpdateRefreshIntervals(string userName, ExternalDeploymentKey externalDeploymentKey, RefreshIntervalSettingsDTO settings)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);
            AddOrUpdateSettings(deployment, settings);
        }

        /// <summary>
        /// Gets specific deployment UI settings where deployment
        /// is identified by deployment name.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="orgName"></param>
        /// <param name="deploymentName"></param>
        public RefreshIntervalSettingsDTO GetRefreshIntervals(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);
            return GetSettings(deployment);
        }

        /// <summary>
        /// Gets specific deployment UI settings where deployment
        /// is identified by external deployment key.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="externalDeploymentKey"></param>
        public RefreshIntervalSettingsDTO GetRefreshIntervals(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);
            return GetSettings(deployment);
        }


        /// <summary>
        /// Validates all passed UI settings values.
        /// Returns empty collection result if the input UI settings values are all valid,
        /// otherwise returns collection of validation error messages.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public IEnumerable<string> ValidateUiRefreshIntervalSettings(RefreshIntervalSettingsDTO settings)
        {
            var validationErrors = new List<string>();
            if (settings.QueryResultsMapIntervalInMilliseconds > 60000
                || settings.QueryResultsMapIntervalInMilliseconds < 1000)
            {
                validationErrors.Add("The query results map refresh interval setting must be between 1 and 60 seconds.");
            }
            if (settings.QueryResultsTableIntervalInMilliseconds > 60000
                || settings.QueryResultsTableIntervalInMilliseconds < 1000)
            {
                validationErrors.Add("The query results table refresh interval setting must be between 1 and 60 seconds.");
            }
            if (settings.SimulationIntervalInMilliseconds > 60000
                || settings.SimulationIntervalInMilliseconds < 1000)
            {
                validationErrors.Add("The simulation refresh interval setting must be between 1 and 60 seconds.");
            }
            if (settings.DefaultIntervalInMilliseconds > 60000
                || settings.DefaultIntervalInMilliseconds < 1000)
            {
                validationErrors.Add("The default refresh interval setting must be between 1 and 60 seconds.");
            }
            if (settings.DashboardIntervalInMilliseconds > 60000
                || settings.DashboardIntervalInMilliseconds < 1000)
            {
                validationErrors.Add("The dashboard refresh interval setting must be between 1 and 60 seconds.");
            }
            return validationErrors;
        }

        #region Private
        /// <summary>
        /// Gets the UI settings of the given deployment.
        /// </summary>
        private RefreshIntervalSettingsDTO GetSettings(DataLayer.EfClasses.Deployment deployment)
        {
            _context.Entry(deployment).Reference(d => d.UiSettings).Load();
            if (deployment.UiSettings == null)
            {
                return new RefreshIntervalSettingsDTO();
            }
            return new RefreshIntervalSettingsDTO()
            {
                QueryResultsMapIntervalInMilliseconds = deployment.UiSettings.QueryResultsMapRefreshIntervalInMilliseconds,
                QueryResultsTableIntervalInMilliseconds = deployment.UiSettings.QueryResultsTableRefreshIntervalInMilliseconds,
                DashboardIntervalInMilliseconds = deployment.UiSettings.DashboardRefreshIntervalInMilliseconds,
                SimulationIntervalInMilliseconds = deployment.UiSettings.SimulationRefreshIntervalInMilliseconds,
                DefaultIntervalInMilliseconds = deployment.UiSettings.DefaultRefreshIntervalInMilliseconds
            };
        }

        /// <summary>
        /// Modifies or adds a Refresh Intervals UI settings for a given deployment.
        /// If there does not exist UiSettings for a given deployment, the newely create record is added to DataContext.
        /// </summary>
        /// <param name="deployment"></param>
        /// <param name="settings"></param>
        private void AddOrUpdateSettings(DataLayer.EfClasses.Deployment deployment, RefreshIntervalSettingsDTO settings)
        {
            var uiSettings = _context.UiSettings.FirstOrDefault(s => s.DeploymentId == deployment.DeploymentId);

            if (uiSettings != null)
            {
                uiSettings.QueryResultsMapRefreshIntervalInMilliseconds = settings.QueryResultsMapIntervalInMilliseconds;
                uiSettings.QueryResultsTableRefreshIntervalInMilliseconds = settings.QueryResultsTableIntervalInMilliseconds;
                uiSettings.SimulationRefreshIntervalInMilliseconds = settings.SimulationIntervalInMilliseconds;               
                uiSettings.DashboardRefreshIntervalInMilliseconds = settings.DashboardIntervalInMilliseconds;
                uiSettings.DefaultRefreshIntervalInMilliseconds = settings.DefaultIntervalInMilliseconds;
            }
            else
            {
                var newUiSettings = new DataLayer.EfClasses.UiSettings()
                {
                    DeploymentId = deployment.DeploymentId,
                    QueryResultsMapRefreshIntervalInMilliseconds = settings.QueryResultsMapIntervalInMilliseconds,
                    QueryResultsTableRefreshIntervalInMilliseconds = settings.QueryResultsTableIntervalInMilliseconds,                    
                    DashboardRefreshIntervalInMilliseconds = settings.DashboardIntervalInMilliseconds,
                    SimulationRefreshIntervalInMilliseconds = settings.SimulationIntervalInMilliseconds,
                    DefaultRefreshIntervalInMilliseconds = settings.DefaultIntervalInMilliseconds
                };
                _context.UiSettings.Add(newUiSettings);
                deployment.UiSettings = newUiSettings;

            }
            _context.SaveChanges();
        }

        /// <summary>
        /// Retrieves deployment entity by external deployment key.
        /// </summary>
        private DataLayer.EfClasses.Deployment GetDeployment(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }


            var deploymentService = new Deployment.DeploymentService(_context);
            return deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
        }

        /// <summary>
        /// Retrieves deployment entity by orgName and deploymentName.
        /// </summary>
        private DataLayer.EfClasses.Deployment GetDeployment(string userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }
            if (string.IsNullOrEmpty(deploymentName))
            {
                throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName));
            }

            var deploymentService = new Deployment.DeploymentService(_context);
            return deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
        }
        #endregion
    }
}
