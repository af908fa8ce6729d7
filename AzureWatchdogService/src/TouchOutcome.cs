namespace AzureWatchdogService
{
    /// <summary>
    /// TouchOutcome - state of the maintenance lock found by <see cref="AldaTorMaintenanceLock.TouchLock"/>
    /// </summary>
    enum TouchOutcome
    {
        Success,
        CantConnect,
        NotFound,
        LockLost
    }
}
