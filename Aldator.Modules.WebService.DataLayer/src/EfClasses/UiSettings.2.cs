/*
 * Per-deployment refresh intervals, each an int in milliseconds, reached from
 * Deployment.UiSettings and linked back by DeploymentId.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{

    public class UiSettings
    {
        [DataMember(Name = "id")]
        public int UiSettingsId { get; set; }
        public int DeploymentId { get; set; }
        /// <summary>
        /// Values are milliseconds, so 5000 means every five seconds; an int tops out near 24.8
        /// days.
        /// </summary>
        public int QueryResultsMapRefreshIntervalInMilliseconds { get; set; }
        public int QueryResultsTableRefreshIntervalInMilliseconds { get; set; }
        public int DashboardRefreshIntervalInMilliseconds { get; set; }
        public int SimulationRefreshIntervalInMilliseconds { get; set; }
        public int DefaultRefreshIntervalInMilliseconds { get; set; }
    }
}
