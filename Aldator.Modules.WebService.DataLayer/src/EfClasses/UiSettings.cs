/*
 * Holds one deployment's UI refresh intervals in milliseconds for the query map, query table,
 * dashboard and simulation views, plus a default.
 */
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public partial class UiSettings
    {
        [DataMember(Name = "id")]
        public int UiSettingsId { get; set; }
        public int DeploymentId { get; set; }
        public int QueryResultsMapRefreshIntervalInMilliseconds { get; set; }
        public int QueryResultsTableRefreshIntervalInMilliseconds { get; set; }
        public int DashboardRefreshIntervalInMilliseconds { get; set; }
        public int SimulationRefreshIntervalInMilliseconds { get; set; }
        /// <summary>
        /// Plain ints, so 0 or negative values are not rejected here.
        /// </summary>
        public int DefaultRefreshIntervalInMilliseconds { get; set; }
    }
}
