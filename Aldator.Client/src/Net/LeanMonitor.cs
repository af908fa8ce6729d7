/*
 * Wraps one private lock object as a monitor: Enter and Exit take and release it, and Wait, Pulse
 * and PulseAll must be called between them, while the caller holds it.
 */
using System;
using System.Threading;

namespace Aldator.Client.Net
{
    /// <summary>
    /// A friendlier wrapper around <see cref="Monitor"/> that represents a full monitor and not just lock
    /// guard. Exists only so that we don't have to manage Enter/Exit everywhere.
    /// </summary>
    internal class LeanMonitor : IDisposable
    {
        private readonly object _guard = new object();

        public void Enter()
        {
            Monitor.Enter(_guard);
        }

        public void Exit()
        {
            Monitor.Exit(_guard);
        }

        /// <summary>
        /// Releases the lock while blocked and retakes it before returning; false means the timeout
        /// ran out without a pulse.
        /// </summary>
        public bool Wait(int timeoutMillis)
        {
            return Monitor.Wait(_guard, timeoutMillis);
        }

        public void Pulse()
        {
            Monitor.Pulse(_guard);
        }

        public void PulseAll()
        {
            Monitor.PulseAll(_guard);
        }

        public void Dispose()
        {
        }
    }
}
