/*
 * Maintains a single cluster-wide maintenance lock as one cache entry whose value is the id of the
 * host holding it. A host takes the lock by adding that entry, which fails while any host holds
 * it. WaitForMaintenanceLockAsync retries every five seconds until the add succeeds.
 * ReleaseMaintenanceLock and TouchLock read the entry and act only when the stored id matches the
 * caller's. All calls share one lazily built cache connection.
 */
using Aldator.Client;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AzureWatchdogService
{
    /// <summary>
    /// AldaTorMaintenanceLock - Control access to VM maintenance operations by using a cache object
    /// </summary>
    static class AldaTorMaintenanceLock
    {
        private const string CACHE_NAME = "sydavan_azure_watchdog";
        private const string CACHE_KEY = "maint_lock_obj";
        /// <summary>
        /// Expiry period for the lock entry. If the entry expires, the former holder sees NotFound,
        /// or LockLost once another host has added it.
        /// </summary>
        private const int MaintenanceLockTimeoutMins = 5;

        /// <summary>
        /// With PublicationOnly, racing threads may each run InitializeCache, but only one result
        /// is stored. A thrown exception is not cached, so a failed connect is tried again on the
        /// next access to Value.
        /// </summary>
        private static readonly Lazy<Cache<string, string>> _cache = new Lazy<Cache<string, string>>(
            () => InitializeCache(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Initialize cache name and object timeout for host object
        /// </summary>
        /// <returns></returns>
        private static Cache<string, string> InitializeCache()
        {
            // The gateway is on the loopback address, so every lock operation needs a gateway
            // running on the same machine.
            var connection = GridConnection.Connect("bootstrapGateways=127.0.0.1;gatewayMode=private");
            var builder = new CacheBuilder<string, string>(CACHE_NAME, connection);
            // The timeout type is Sliding rather than absolute.
            builder.SetObjectTimeout(TimeSpan.FromMinutes(MaintenanceLockTimeoutMins), TimeoutType.Sliding);
            return builder.Build();
        }

        /// <summary>
        /// Attempt to acquire maintenance lock
        /// </summary>
        /// <returns>Returns true if managed to get the maintenance lock</returns>
        public static bool TryGetMaintenanceLock(string hostId)
        {
            // Add reports AlreadyExistsError whenever the key exists, whatever its value. A host
            // that already holds the lock therefore gets false from a second call.
            var result = _cache.Value.Add(CACHE_KEY, hostId);
            switch (result.Result)
            {
                case ServerResult.Added:
                    return true;
                case ServerResult.AlreadyExistsError:
                    return false;
                default:
                    // Any other server result throws. The exception also escapes
                    // WaitForMaintenanceLockAsync, ending the wait.
                    throw new System.ApplicationException($"Unexpected response {result.Result} returned from service when trying to add maintenance lock object.");
            }
        }

        /// <summary>
        /// Waits for the Maintenance lock
        /// </summary>
        public static async Task WaitForMaintenanceLockAsync(string hostId, CancellationToken ct)
        {
            while (true)
            {
                // Cancellation is checked before each attempt. A cancel during the five-second
                // delay makes Task.Delay throw instead.
                ct.ThrowIfCancellationRequested();
                if (TryGetMaintenanceLock(hostId))
                {
                    Log.Information("Maintenance lock object has been set in AldaTor service.");
                    return;
                }

                Log.Verbose("Another host holds the maintenance lock object in the AldaTor service.");
                await Task.Delay(5000, ct);
            }
        }

        /// <summary>
        /// Release maintenance lock
        /// </summary>
        /// <returns>True if lock object was deleted</returns>
        public static bool ReleaseMaintenanceLock(string hostId)
        {
            var result = _cache.Value.Read(CACHE_KEY);
            switch (result.Result)
            {
                case ServerResult.Retrieved:
                    // The owner check stops a host from deleting an entry that another host added
                    // after the first host's entry timed out.
                    if (hostId == result.Value)
                    {
                        Log.Information("Removing maintenance lock object from AldaTor service.");
                        _cache.Value.Remove(CACHE_KEY);
                        return true;
                    }
                    else
                    {
                        Log.Warning("Unable to release maintenance lock object in AldaTor service. The object was taken over by {HostId} (likely due to timeout).", result.Value);
                        return false;
                    }
                case ServerResult.NotFound:
                    Log.Warning("Unable to release maintenance lock object in AldaTor service. The object was not found.");
                    return false;
                // As in TryGetMaintenanceLock, results other than Retrieved or NotFound throw
                // here. TouchLock instead maps them to an outcome.
                default:
                    throw new System.ApplicationException($"Unexpected response {result.Result} returned from service when trying to read maintenance lock object.");
            }
        }

        /// <summary>
        /// Touch maintenance lock
        /// </summary>
        /// <returns>The state of the maintenance lock</returns>
        public static TouchOutcome TouchLock(string hostId)
        {
            // A null hostId returns NotFound without contacting the cache.
            if (hostId == null)
            {
                Log.Verbose("Cannot touch lock, hostId not known.");
                return TouchOutcome.NotFound;
            }
            // Any exception, including a failure to connect on first use of the cache, becomes
            // CantConnect. It is not propagated to the caller.
            try
            {
                var result = _cache.Value.Read(CACHE_KEY);
                switch (result.Result)
                {
                    case ServerResult.Retrieved:
                        if (hostId == result.Value)
                        {
                            Log.Verbose("Touched maintenance lock.");
                            return TouchOutcome.Success;
                        }
                        else
                        {
                            Log.Warning("Touch operation found that maintenance lock object was taken over by another host.");
                            return TouchOutcome.LockLost;
                        }
                    case ServerResult.NotFound:
                        Log.Warning("Touch operation unable to find maintenance lock object.");
                        return TouchOutcome.NotFound;
                    // Unexpected results are logged as errors but reported to the caller as
                    // NotFound.
                    default:
                        Log.Error("Unexpected response {ServerResult} returned from service when trying to touch maintenance lock object.", result.Result);
                        return TouchOutcome.NotFound;
                }
            }
            catch (Exception ex)
            {
                Log.Verbose(ex, "Unable to touch maintenance lock.");
                return TouchOutcome.CantConnect;
            }
        }
    }
}
