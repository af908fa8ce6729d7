/*
 * All calls share one private lock, so Exit, Wait, Pulse and PulseAll throw unless the same thread
 * called Enter first.
 */
using System;

namespace Aldator.Client.Net
{
    internal class LeanMonitor : IDisposable
    {
        private readonly object _guard = new object();

        public void Enter()
        {
            System.Threading.Monitor.Enter(_guard);
        }

        public void Exit()
        {
            System.Threading.Monitor.Exit(_guard);
        }

        /// <summary>
        /// Gives up the lock while waiting and takes it back before returning; false means the
        /// timeout ran out first.
        /// </summary>
        public bool Wait(int timeoutMillis)
        {
            return System.Threading.Monitor.Wait(_guard, timeoutMillis);
        }

        public void Pulse()
        {
            System.Threading.Monitor.Pulse(_guard);
        }

        public void PulseAll()
        {
            System.Threading.Monitor.PulseAll(_guard);
        }

        public void Dispose()
        {
        }
    }
}
