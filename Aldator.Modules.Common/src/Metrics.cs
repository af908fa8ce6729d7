/*
 * Accumulates the message count, total message bytes and distinct instance IDs for one module,
 * digital twin type or connector, and holds the grid cache its statistics are written to. The
 * reporting methods update these counters under a lock from any thread. GetAndReset, called on
 * each MetricsManager timer tick, takes the current cycle's values and starts a new cycle.
 */
using Aldator.Client;
using System;
using System.Collections.Generic;


namespace Aldator.Modules.Common
{
    /// <summary>
    /// Provides a class for accumulating custom metrics for 
    /// the current instance of a module or connector.
    /// </summary>
    public class Metrics
    {
        /// <summary>
        /// Module and DigitalTwin share one cache-name prefix and Connector has its own; for
        /// example, friendlyName "Pump" as a Connector gives
        /// "__aldator_connection_hoststats_Pump". Entries use IgWorkerStats serialization, no
        /// client cache, and expire after 20 seconds without access, which is four of the manager's
        /// 5-second ticks.
        /// </summary>
        internal Metrics(string friendlyName, InvocationGridStatsType invocationGridStatsType,
                       GridConnection conn)
        {
            InvocationGridStatsType = invocationGridStatsType;
            string metricsCacheName;
            switch (InvocationGridStatsType)
            {
                case InvocationGridStatsType.Module:
                case InvocationGridStatsType.DigitalTwin:
                    metricsCacheName = "__aldator_module_hoststats_" + friendlyName;
                    break;
                case InvocationGridStatsType.Connector:
                    metricsCacheName = "__aldator_connection_hoststats_" + friendlyName;
                    break;
                default:
                    throw new NotSupportedException("Invalid metric type specified.");
            }

            Cache = new CacheBuilder<string, IgWorkerStats>(metricsCacheName, conn).
                SetSerialization(IgWorkerStats.Serialize, IgWorkerStats.Deserialize).
                SetClientCache("none", 0).
                SetObjectTimeout(TimeSpan.FromSeconds(20),
                    TimeoutType.Sliding).
                Build();
        }


        /// <summary>
        /// Updates the message count for the current cycle.
        /// </summary>
        public void ReportMessageProcessed(int messageSize)
        {
            // Sizes are added as unsigned values, so negative sizes are rejected before the lock
            // is taken.
            if (messageSize < 0)
            {
                throw new ArgumentOutOfRangeException("messageSize", "Message size cannot be negative.");
            }
            lock (_lock)
            {
                ++_messageCount;
                
                // Avoid silly overflow.
                if (_messageSizeTotal > (uint.MaxValue - messageSize))
                {
                    // The check above runs in long arithmetic and cannot underflow; for example, a
                    // total of 4,294,967,290 plus a size of 10 exceeds the limit, so the total is
                    // pinned at uint.MaxValue instead of wrapping.
                    _messageSizeTotal = uint.MaxValue;
                }
                else
                {
                    _messageSizeTotal += (uint) messageSize;
                }
            }
        }


        /// <summary>
        /// Updates the message count for the current cycle.
        /// </summary>
        public void ReportMessageProcessed(int messageSize, string instanceId)
        {
            if (messageSize < 0)
            {
                throw new ArgumentOutOfRangeException("messageSize", "Message size cannot be negative.");
            }

            lock (_lock)
            {
                ++_messageCount;

                // Avoid silly overflow.
                if (_messageSizeTotal > (uint.MaxValue - messageSize))
                {
                    _messageSizeTotal = uint.MaxValue;
                }
                else
                {
                    _messageSizeTotal += (uint)messageSize;
                }

                // The set compares IDs ordinally, so an ID repeated within a cycle counts once:
                // messages from "a", "a" and "b" give a message count of 3 but an instance count
                // of 2.
                _activeInstanceIDs.Add(instanceId);
            }
        }


        /// <summary>
        /// Returns the total message count and total message size
        /// for the current cycle, and resets those counters.
        /// Additionally, returns the count of DT instance IDs since
        /// the last call to this method.
        /// </summary>
        public (uint totalMessages, uint totalMessageSize, uint numberOfInstancesSeen) GetAndReset()
        {
            // Reading and resetting under the same lock the reporters use means no report is lost
            // or counted in two cycles.
            lock (_lock)
            {
                uint retValMsg = _messageCount;
                uint retValMsgSize = _messageSizeTotal;
                
                uint retValNumInstances = (uint)_activeInstanceIDs.Count;

                _messageCount = 0;
                _messageSizeTotal = 0;

                if (retValNumInstances > 0)
                {
                    _activeInstanceIDs.Clear();
                }

                return (retValMsg, retValMsgSize, retValNumInstances);
            }
        }

        private uint _messageCount = 0;
        private uint _messageSizeTotal = 0;
        private HashSet<string> _activeInstanceIDs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards both counters and the instance set; every read and write of them goes through
        /// this lock.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Set once in the constructor; MetricsManager writes each cycle's IgWorkerStats to it
        /// under the host key.
        /// </summary>
        internal Cache<string, IgWorkerStats> Cache {  get; set; }

        internal InvocationGridStatsType InvocationGridStatsType { get; }

    }
}
