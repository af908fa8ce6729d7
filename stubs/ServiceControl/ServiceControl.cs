// Stand-in for the Windows service control manager: the members of System.ServiceProcess that the watchdog
// calls, where the real classes throw PlatformNotSupportedException (not Windows). ServiceBase.Run starts the
// services and returns when they are stopped; ServiceController keeps the state of the services in this process
// (the grid's "sydavan" service, running at start); start and stop take effect at once.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceBase : Component
    {
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();

        public string ServiceName { get; set; }

        /// <summary>Stands for the Windows event log: entries go to standard error.</summary>
        public ServiceEventLog EventLog { get; } = new ServiceEventLog();

        public static void Run(ServiceBase[] services)
        {
            foreach (ServiceBase service in services)
            {
                AppDomain.CurrentDomain.ProcessExit += (_, _) => service.Stop();
                service.OnStart(Array.Empty<string>());
            }
            foreach (ServiceBase service in services)
            {
                service._stopped.Wait();
            }
        }

        public void Stop()
        {
            if (!_stopped.IsSet)
            {
                OnStop();
                _stopped.Set();
            }
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }
    }

    public class ServiceEventLog
    {
        public void WriteEntry(string message) => WriteEntry(message, EventLogEntryType.Information);

        public void WriteEntry(string message, EventLogEntryType type) => Console.Error.WriteLine($"[event log] {type}: {message}");
    }

    public class ServiceController
    {
        private static readonly ConcurrentDictionary<string, ServiceControllerStatus> _services =
            new ConcurrentDictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase) { ["sydavan"] = ServiceControllerStatus.Running };

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status => _services[ServiceName];

        public static ServiceController[] GetServices() => _services.Keys.Select(name => new ServiceController(name)).ToArray();

        public void Start() => _services[ServiceName] = ServiceControllerStatus.Running;

        public void Stop() => _services[ServiceName] = ServiceControllerStatus.Stopped;

        public void Refresh()
        {
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus) => WaitForStatus(desiredStatus, Timeout.InfiniteTimeSpan);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (!SpinWait.SpinUntil(() => Status == desiredStatus, timeout))
            {
                throw new TimeoutException($"The service {ServiceName} did not reach the status {desiredStatus}.");
            }
        }
    }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
