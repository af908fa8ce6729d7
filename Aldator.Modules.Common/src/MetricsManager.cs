/*
 * Keeps a registry of Metrics objects by friendly name. Every five seconds, on a timer thread, it
 * drains each one and writes its statistics to that object's cache under a key equal to this
 * host's IP address. Digital twin entries also read their local instance count and memory from the
 * connection. ReportIgFailure stops the timer and writes a failure record for every registered
 * entry, and Dispose stops the timer for good. The registry dictionary doubles as its own lock,
 * taken by the Create methods and by the tick, so registration and reporting never overlap.
 */
using Microsoft.Extensions.Logging;
using Aldator.Client;
using System;
using System.Collections.Generic;
using System.Threading;


namespace Aldator.Modules.Common
{
    /// <summary>
    /// Management class for handling and reporting metrics
    /// for C# IG-SM modules and AI-SMs.
    /// </summary>
    public class MetricsManager : IDisposable
    {
        private const int TIMER_INTERVAL_SEC = 5;

        /// <summary>
        /// The period between when metrics values are stored in the shared
        /// metrics cache in the event the module or connector does not explicitly
        /// signal the need to store them.
        /// </summary>
        private static readonly TimeSpan TIMER_INTERVAL = TimeSpan.FromSeconds(TIMER_INTERVAL_SEC);

        public MetricsManager(GridConnection conn)
        {
            _conn = conn;
            // All hosts write to the same per-type cache, so keying by the local IP gives each
            // host its own record in it.
            _objKey = _conn.LocalHostIp.ToString();
            // The IG-provided object key is a string representation of the
            // IPv4 address of the host running this module. For consistency,
            // we use the same object key to identify the metrics object
            // for the module type.

            _timer = new Timer(TimerTick, null, TIMER_INTERVAL,
                TIMER_INTERVAL);
            // The first delta is measured from this moment, so the first tick, about five seconds
            // later, reports a delta near 5.
            _lastTimerTick = DateTime.UtcNow;
        }


        /// <summary>
        /// Creates a Metrics object that can be invoked to report metrics for
        /// a module type. 
        /// </summary>
        /// <returns></returns>
        public Metrics CreateModuleMetrics(string friendlyName)
        {
            Metrics ret = new Metrics(friendlyName, InvocationGridStatsType.Module, _conn);
            lock (_metricsByName)
            {
                // Registering a name that is already present replaces the earlier Metrics,
                // whatever its type, and that earlier object is no longer reported.
                _metricsByName[friendlyName] = ret;
            }
            return ret;
        }


        /// <summary>
        /// Creates a Metrics object that can be invoked to report metrics for
        /// a DT instance type.
        /// </summary>
        /// <returns></returns>
        public Metrics CreateDigitalTwinMetrics(string friendlyName)
        {
            Metrics ret = new Metrics(friendlyName, InvocationGridStatsType.DigitalTwin, _conn);
            lock (_metricsByName)
            {
                _metricsByName[friendlyName] = ret;
            }
            return ret;
        }


        /// <summary>
        /// Creates a Metrics object that can be invoked to report metrics for the argument
        /// async processing connector.
        /// </summary>
        public Metrics CreateConnectorMetrics(string friendlyName)
        {
            // Connector metrics use their own cache prefix but share this one name registry with
            // modules and digital twins.
            Metrics ret = new Metrics(friendlyName, InvocationGridStatsType.Connector, _conn);
            lock (_metricsByName)
            {
                _metricsByName[friendlyName] = ret;
            }
            return ret;
        }


        /// <summary>
        /// Periodically pushes the current cycle's metrics of every registered
        /// module, digital twin or connector to its shared metrics cache.
        /// </summary>
        private void TimerTick(object state)
        {
            // Make sure we don't turn around and disposed this object as our last
            // thing. The timer is the owner of this thread.
            if (_disposed || _timer == null)
            {
                return;
            }

            // Comput delta.
            
            DateTime now = DateTime.UtcNow;
            // The delta is the time since the previous tick rounded to whole seconds, so 5.4 s
            // gives 5 and 5.6 s gives 6; it is stored alongside the cycle's counters.
            uint delta = (uint)Math.Round((now - _lastTimerTick).TotalSeconds);
            _lastTimerTick = now;

            // Holding the registry lock for the whole pass keeps Create calls from changing the
            // dictionary while it is being enumerated.
            lock (_metricsByName)
            {
                foreach (var kvp in _metricsByName)
                {
                    Metrics currMetrics = kvp.Value;

                    string friendlyName = kvp.Key;

                    // Entries that are not digital twins report zero instances and zero memory.
                    uint trackedDigitalTwinInstances = 0;
                    ulong trackedDigitalTwinMemory = 0;
    
                    if (currMetrics.InvocationGridStatsType == InvocationGridStatsType.DigitalTwin)
                    {
                        try
                        {
                            (uint instanceCount, ulong totalMemBytes) =
                                _conn.ReadLocalDigitalTwinStats(friendlyName);
                            trackedDigitalTwinInstances = instanceCount;
                            trackedDigitalTwinMemory = totalMemBytes;
                            // One flag serves all digital twin entries, so a success from any of
                            // them clears it and the next failure from any entry is logged again.
                            _statsErrorLogged = false;
                        }
                        catch (Exception ex)
                        {
                            // Log only the first of consecutive failures.
                            if (!_statsErrorLogged)
                            {
                                Logger.LogWarning(ex, "Error retrieving digital twin stats for module {ModuleName}", friendlyName);
                                _statsErrorLogged = true;
                            }
                        }
                    }

                    (uint totalMessages, uint totalMessageSize, uint trackedDigitalTwinInstancesReturned) =
                        currMetrics.GetAndReset();

                    // The fourth argument is 1 on every regular tick, and the instance count read
                    // from the connection sits beside the count of distinct IDs reported through
                    // ReportMessageProcessed.
                    IgWorkerStats tmpStats = 
                        new IgWorkerStats(
                            delta, totalMessages, totalMessageSize, 1,
                            trackedDigitalTwinInstances,
                            trackedDigitalTwinInstancesReturned,
                            trackedDigitalTwinMemory);

                    try
                    {
                        // AddOrUpdate replaces this host's previous record; failures are only
                        // logged, so one entry cannot keep the others from being written.
                        CacheResponse<string, IgWorkerStats> crsp = currMetrics.Cache.AddOrUpdate(
                            _objKey, tmpStats,
                            createPolicy: null,
                            tags: null, CancellationToken.None);

                        if (crsp.Result != ServerResult.Added &&
                            crsp.Result != ServerResult.Updated)
                        {
                            Logger.LogWarning("Failed to update metrics for module {ModuleName}, result {ServerResult}",
                                friendlyName, crsp.Result);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Error updating metrics for module {ModuleName}", friendlyName);
                    }
                }
            }
        }


        /// <summary>
        /// Creates a Metrics flagging an IG failure and immediately pushes it to the shared cache.  
        /// This may be useful if the module starts and immediately crashes, before the metrics manager 
        /// timer thread has a chance to do any work.  Because the timer thread has not yet
        /// done any work, metrics will be 0, so we push up an IG failure metrics object rather than
        /// metrics with zero values.
        /// </summary>
        public void ReportIgFailure()
        {
            // Disable the timer. If the timer is running this method may block.
            _timer?.Dispose();
            // Clearing the field also makes any tick that is already queued return at its first
            // check.
            _timer = null;

            try
            {
                // Clear out any aggregated metrics.
                lock (_metricsByName)
                {
                    foreach (var kvp in _metricsByName)
                    {
                        Metrics currMetrics = kvp.Value;

                        // The counters are drained and discarded so that the failure record is
                        // written in place of the cycle's values.
                        currMetrics.GetAndReset();

                        // Indicate IG failure.
                        IgWorkerStats tmpStats = new IgWorkerStats(0, 0, 0, 2, 0, 0, 0);

                        // The record uses 2 as its fourth argument, where regular ticks use 1, and
                        // zero everywhere else.
                        currMetrics.Cache.AddOrUpdate(
                            _objKey, tmpStats,
                            createPolicy: null,
                            tags: null, CancellationToken.None);
                    }
                }
            }
            catch
            {
                // Do not clobber the original exception.
            }
        }


        /// <summary>
        /// Only the first call stops the timer; later calls do nothing, and any tick that runs
        /// afterwards sees _disposed and returns.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _timer?.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private Timer? _timer;
        GridConnection _conn;
        private DateTime _lastTimerTick;

        /// <summary>
        /// Maps friendly names to Metrics and also serves as the lock object for every access to
        /// the registry.
        /// </summary>
        private Dictionary<string, Metrics> _metricsByName = new Dictionary<string, Metrics>();

        private string _objKey;
        private bool _disposed = false;
        /// <summary>
        /// Set when a digital twin stats read fails, so that a run of failures is logged once; the
        /// next successful read clears it.
        /// </summary>
        private bool _statsErrorLogged;

        /// <summary>
        /// Defaults to a no-op logger, so warnings are dropped until a caller assigns a real one.
        /// </summary>
        public ILogger<MetricsManager> Logger { get; set; } = Microsoft.Extensions.Logging.Abstractions.NullLogger<MetricsManager>.Instance;
    }
}
