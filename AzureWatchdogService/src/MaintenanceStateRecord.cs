namespace AzureWatchdogService
{
    /// <summary>
    /// MaintenanceStateRecord - Status of maintenance process on host
    /// </summary>
    class MaintenanceStateRecord
    {
        public bool RestartOnMaintenanceCompletion { get; set; }

        public string HostId { get; set; }

        public ScheduledEvent ScheduledEvent { get; set; }
    }
}
