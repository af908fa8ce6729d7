/*
 * Keeps a local store host in step with Azure scheduled maintenance. A long-running worker polls
 * the scheduled-events endpoint and keeps the events that name this VM's resource. For each new
 * one it stops the service named by SERVICE_NAME, with a graceful leave from the store under a
 * shared maintenance lock when time allows, then asks Azure to proceed. An event missing from a
 * later poll counts as complete: the service is restarted if it was stopped, and the lock is
 * released. Cross-poll state lives in two collections used only by the worker, and a health-check
 * endpoint runs alongside until OnStop aborts it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using AzureWatchdogService.AldatorMgtRest;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace AzureWatchdogService
{
    public class WatchdogService : ServiceBase
    {
        /// <summary>
        /// Name of the Windows service this watchdog stops before maintenance and starts again
        /// afterwards, looked up case-insensitively by GetServiceController.
        /// </summary>
        private const string SERVICE_NAME = "sydavan";

        /// <summary>
        /// Cancelled by OnStop; the worker loop, the health checker and the awaits below observe
        /// its token.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the DoWorkAsync task itself rather than a wrapper, so OnStop's Wait covers the
        /// whole polling loop.
        /// </summary>
        private Task _worker;
        private Task _healthChecker;

        private AldatorMgtRestClient _mgtRestClient;

        /// <summary>
        /// Minimum lead time before an event's NotBefore for a graceful leave to be attempted;
        /// shorter notice only tries for the lock and then stops the service.
        /// </summary>
        private TimeSpan _minTimeToPerformLeave;

        /// <summary>
        /// Per-event outcome of HandleNewMaintenanceEventAsync, keyed by event ID and removed when
        /// the event disappears; its non-null HostId values are the locks the worker touches on
        /// each poll.
        /// </summary>
        private Dictionary<string, MaintenanceStateRecord> _maintenanceState = new Dictionary<string, MaintenanceStateRecord>();

        /// <summary>
        /// Relevant event IDs as of the last fully processed poll; each poll diffs the fresh set
        /// against this one to find new and finished events.
        /// </summary>
        private HashSet<string> _pendingMaintenanceEvents = new HashSet<string>();

        private HealthCheckerEndpoint _healthCheckService;

        /// <summary>
        /// Cleared by ConfigureLogging in console debug mode; every EventLog.WriteEntry call in
        /// this class is gated on it.
        /// </summary>
        private bool _runAsService = true;

        /// <summary>
        /// Set by the worker from ConnectAsync; null means a legacy cloud service VM, and then
        /// every reported event is treated as this VM's.
        /// </summary>
        private string _azureResourceName;

        private IContainer components;

        public WatchdogService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Console entry point used by Program. It only forwards to OnStart, and the caller's later
        /// Stop reaches OnStop through ServiceBase.
        /// </summary>
        public void Debug(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            // Logging is set up first because every later step, including the failure path, writes
            // through Serilog's static Log.
            ConfigureLogging(args);

            // Created before either task starts, so the health checker and the worker share one
            // cancellation source.
            _cts = new CancellationTokenSource();

            try
            {
                NameValueCollection appSettings = ConfigurationManager.AppSettings;

                // Required setting: a blank value throws here, and a non-numeric or out-of-range
                // value makes ushort.Parse throw; both reach the catch below.
                string mgtRestPortStr = appSettings["mgtRestPort"];
                if (string.IsNullOrWhiteSpace(mgtRestPortStr))
                {
                    throw new ConfigurationErrorsException("Missing mgtRestPort in config file.");
                }
                ushort mgtRestPort = ushort.Parse(mgtRestPortStr);

                _mgtRestClient = new AldatorMgtRestClient(mgtRestPort);

                string minLeaveTimeStr = appSettings["minNotificationTimeForLeave"];
                if (string.IsNullOrWhiteSpace(minLeaveTimeStr))
                {
                    throw new ConfigurationErrorsException("Missing minNotificationTimeForLeave in config file.");
                }
                // Parsed in TimeSpan's standard format, so a value such as 00:10:00 means ten
                // minutes of required notice.
                _minTimeToPerformLeave = TimeSpan.Parse(minLeaveTimeStr);

                const ushort DEFAULT_HEALTHCHECK_PORT = 9910;
                // Falls back to 9910 only when the setting is absent or blank; a present but
                // invalid value still fails startup.
                ushort healthCheckPort = DEFAULT_HEALTHCHECK_PORT;
                string healthCheckPortStr = appSettings["healthCheckPort"];
                if (string.IsNullOrWhiteSpace(healthCheckPortStr))
                {
                    Log.Information($"The 'healthCheckPort' setting is missing in config file; will be using {healthCheckPort} as a default port.");
                    healthCheckPort = DEFAULT_HEALTHCHECK_PORT;
                }
                else
                {
                    healthCheckPort = ushort.Parse(healthCheckPortStr);
                }

                // The health checker starts before the worker and shares the management client and
                // the cancellation token with it.
                _healthCheckService = new HealthCheckerEndpoint(healthCheckPort, _mgtRestClient, _runAsService);
                _healthChecker = _healthCheckService.RunAsync(_cts.Token);

                string pollingIntervalSecsStr = appSettings["pollingIntervalSecs"];
                if (string.IsNullOrWhiteSpace(pollingIntervalSecsStr))
                {
                    throw new ConfigurationErrorsException("Missing pollingIntervalSecs in config file.");
                }
                // Seconds; DoWorkAsync multiplies by 1000, so 30 becomes a 30000 ms delay between
                // polls.
                int pollingIntervalSecs = int.Parse(pollingIntervalSecsStr);

                // StartNew yields a task of a task, and .Result waits only until DoWorkAsync
                // returns its own task at its first pending await. That inner task is stored, so
                // _worker completes only when the polling loop ends.
                _worker = Task.Factory.StartNew(() =>
                    DoWorkAsync(pollingIntervalSecs, _cts.Token),
                    TaskCreationOptions.LongRunning).Result;

                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                Log.Information("The Azure watchdog service has started. (Version {Version})", version);
            }
            catch (Exception e)
            {
                // The error is logged and flushed before rethrowing, so the cause is recorded and
                // the start still fails.
                Log.Error(e, "Unexpected error during watchdog service startup.");
                Log.CloseAndFlush();
                throw;
            }
        }

        private void ConfigureLogging(string[] args)
        {
            var loggerConfig = new LoggerConfiguration();

            // Sinks and levels come from the serilog: keys in appSettings.
            loggerConfig.ReadFrom.AppSettings();

            // Same test as Program's debug check: it adds a console sink at Verbose level and
            // turns off event-log writes.
            if (args.Length > 0 && args[0].EndsWith("debug", StringComparison.CurrentCultureIgnoreCase))
            {
                loggerConfig.WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose);
                _runAsService = false;
            }

            Log.Logger = loggerConfig.CreateLogger();

            // The file path is read only to name its folder in the event log; the empty catch
            // keeps a bad path or an event-log failure from stopping startup.
            string logPath = ConfigurationManager.AppSettings["serilog:write-to:File.path"];
            if (!string.IsNullOrWhiteSpace(logPath))
            {
                try
                {
                    string logFolderName = Path.GetDirectoryName(logPath);

                    if (_runAsService)
                    {
                        EventLog.WriteEntry("The Azure watchdog service will write Azure maintenance event information to log files in " + logFolderName + ".");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        ///     Gets a ServiceController for the specified service.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <returns>ServiceController or null if not found.</returns>
        /// <remarks>
        ///     Case-insensitive.
        /// </remarks>
        private static ServiceController GetServiceController(string serviceName)
        {
            if (serviceName == null)
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException($"{nameof(serviceName)} cannot be empty/whitespace",
                    nameof(serviceName));
            }

            // Matches on ServiceName, not the display name, and returns the first match, or null
            // after scanning every installed service.
            foreach (var sc in ServiceController.GetServices())
            {
                var thisServiceName = sc.ServiceName;
                if (string.Compare(serviceName, thisServiceName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return sc;
                }
            }

            return null;
        }

        protected override void OnStop()
        {
            Log.Information("Stopping the service.");

            // Cancellation comes first so the worker's delays and HTTP calls unwind. Each wait
            // below is capped at 10 seconds, and its failures are only logged, so shutdown
            // continues.
            _cts.Cancel();
            try
            {
                // Wait rethrows a faulted or cancelled worker as an exception, which the catch
                // turns into a warning.
                if (!_worker.Wait(10000))
                {
                    Log.Warning("Unable to stop worker after {ShutdownWaitTime} milliseconds", 10000);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Exception thrown by worker task at shutdown.");
            }

            try
            {
                // The health checker is aborted explicitly, in addition to being cancelled, before
                // its task is awaited.
                _healthCheckService.Abort();

                if (!_healthChecker.Wait(10000))
                {
                    Log.Warning("Unable to stop the health checker after {ShutdownWaitTime} milliseconds", 10000);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Exception thrown by health checker at shutdown.");
            }

            Log.Information("The Azure watchdog service has stopped.");
            // Flushing closes the static logger; the management client is disposed last, after
            // both tasks have had time to stop using it.
            Log.CloseAndFlush();

            _mgtRestClient?.Dispose();
            _mgtRestClient = null;
        }

        private async Task DoWorkAsync(int pollingIntervalSec, CancellationToken cancellationToken)
        {
            // Int multiplication: 30 seconds gives 30000 ms, and values above about 2.1 million
            // seconds overflow.
            int pollingIntervalMs = pollingIntervalSec * 1000;

            ScheduledEventsClient client;
            // The client and resource name are obtained once per run; cancellation during this
            // step simply ends the worker.
            try
            {
                (client, _azureResourceName) = await ScheduledEventsClient.ConnectAsync(cancellationToken);
                if (_azureResourceName != null)
                {
                    Log.Information("This system's Azure resource ID is {Resource}", _azureResourceName);
                }
                else
                {
                    Log.Information($"This resource is a legacy cloud service VM.");
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                // If we don't have this information, then it wouldn't be safe to continue: without it
                // we wouldn't be able to safely filter out maintenance events that pertain to other
                // Azure VMs in a multi-VM scenario.

                Log.Error(e, "Unable to determine this system's Azure resource name. Exiting.");
                if (_runAsService)
                {
                    EventLog.WriteEntry("Unable to determine this system's Azure resource name.", EventLogEntryType.Error);
                }
                // Stop runs on another task so this worker can return first; OnStop waits up to 10
                // seconds for this very task, so an inline call would block on itself.
                _ = Task.Run(() => Stop());
                return;
            }

            // Only reports on the management REST service, for up to two minutes, and polling
            // starts whether or not it connected. A cancellation during its retry delay propagates
            // out of this method.
            await TestManagementRestService(cancellationToken);

            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    DateTime beforeSleep = DateTime.UtcNow;

                    // A cancelled delay throws OperationCanceledException, which the catch at the
                    // bottom turns into leaving the loop.
                    await Task.Delay(pollingIntervalMs, cancellationToken);

                    // Wall time around the delay reveals a suspended VM. With a 10 s interval, a
                    // 60000 ms gap exceeds 5 × 10000 and logs (60000 − 10000) / 1000 = 50.0
                    // seconds.
                    double totalDelayMs = (DateTime.UtcNow - beforeSleep).TotalMilliseconds;
                    if (totalDelayMs > 5 * pollingIntervalMs)
                    {
                        Log.Information("Clock irregularity detected. System may have been frozen for {Skew:F1} seconds.", (totalDelayMs - pollingIntervalMs) / 1000d);
                    }

                    MaintenanceEventDictionary scheduledEvents;
                    try
                    {
                        // An unreachable endpoint or a cancelled request skips this round; after a
                        // cancellation, the check at the top of the loop then exits.
                        scheduledEvents = await client.GetScheduledEventsAsync(cancellationToken);
                    }
                    catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                    {
                        Log.Information("Unable to reach the Azure Metadata Service. This is often a transient issue during maintenance or startup.");
                        Log.Debug(e, "Unable to reach the Azure Metadata Service.");
                        continue;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // This HashSet contains non-started maintenance events (though, may include started
                    // maintenance events as well) as reported by the metadata endpoint.

                    var latestEventIds = new HashSet<string>();
                    // Keeps the IDs of events whose resource list contains this VM's name; with no
                    // resource name, every ID is kept.
                    foreach (var e in scheduledEvents)
                    {
                        if (_azureResourceName == null || // handle Cloud Service use case that provides eventIds but not resource IDs
                            e.Resources.Contains(_azureResourceName))
                        {
                            latestEventIds.Add(e.EventId);
                        }
                    }

                    // Figure out which events were not seen in the previous poll.
                    IEnumerable<string> newEvents = latestEventIds.Except(_pendingMaintenanceEvents);

                    // Process events that are no longer expected; presumably they have completed maintenance.
                    IEnumerable<string> missingEvents = _pendingMaintenanceEvents.Except(latestEventIds);
                    // Both Except queries are lazy and read _pendingMaintenanceEvents only when
                    // enumerated. That field is replaced at the end of the iteration, so both
                    // compare against the previous poll. Example: previous {A, B} and now {B, C}
                    // make A completed and C new.
                    foreach (string missingEventId in missingEvents)
                    {
                        try
                        {
                            // Failures other than cancellation are logged so the remaining
                            // completions still run; a cancellation leaves the loop.
                            HandleMaintenanceCompletion(_maintenanceState[missingEventId], cancellationToken);
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            Log.Error(ex, "Error handling completion of maintenance event {EventId}.", missingEventId);
                        }
                        finally
                        {
                            // The record is dropped even when completion handling throws.
                            _maintenanceState.Remove(missingEventId);
                        }
                    }

                    // Touch the lock objects for all maintenance events that this host is aware of

                    foreach (MaintenanceStateRecord maintState in _maintenanceState.Values)
                    {
                        // Each poll touches every lock this process still holds; records with no
                        // HostId hold none.
                        if (maintState.HostId != null)
                        {
                            TouchOutcome touchOutcome = AldaTorMaintenanceLock.TouchLock(maintState.HostId);
                            switch (touchOutcome)
                            {
                                case TouchOutcome.Success:
                                    // all is well
                                    break;
                                case TouchOutcome.CantConnect:
                                    // transient?
                                    break;
                                // Clearing HostId also stops later touches and means completion
                                // will not try to release this lock.
                                case TouchOutcome.NotFound:
                                    // The existing maintenance lock must have been deleted externally; we'll assume that we can't
                                    // perform a proper Leave in time
                                    maintState.HostId = null;
                                    break;
                                case TouchOutcome.LockLost:
                                    // we no longer own the lock; we'll assume that we can't perform a proper Leave in time
                                    maintState.HostId = null;
                                    break;
                                default:
                                    // Any unlisted outcome throws to the outer catch, which logs
                                    // it and skips new-event handling and the set update for this
                                    // round.
                                    throw new NotImplementedException($"Unexpected touch outcome {touchOutcome}");
                            }
                        }
                    }

                    // Handle new maintenance events.

                    foreach (string newEventId in newEvents)
                    {
                        // If handling throws, the pending set below is not replaced, so this
                        // round's new events count as new again on the next poll.
                        MaintenanceStateRecord maintState = await HandleNewMaintenanceEventAsync(scheduledEvents[newEventId], client, cancellationToken);
                        _maintenanceState[newEventId] = maintState;
                    }

                    // Replaced only after every new event was handled, and it becomes the baseline
                    // for the next diff.
                    _pendingMaintenanceEvents = latestEventIds;

                }
                catch (OperationCanceledException)
                {
                    // shutdown request
                    break;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error polling for scheduled maintenance events.");
                }
            }
        }

        private async Task TestManagementRestService(CancellationToken ct)
        {
            // Retries every 10 seconds until a call succeeds or two minutes pass. The time check
            // follows each attempt, so a final attempt runs once the limit is reached.
            TimeSpan maxWaitBeforeGivingUp = TimeSpan.FromMinutes(2);

            Stopwatch sw = Stopwatch.StartNew();

            Exception lastException;
            while (true)
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    AldatorHost localHost = await _mgtRestClient.GetLocalHostDetails(ct);

                    Log.Information("Connected to local AldaTor Management REST service.");
                    if (_runAsService)
                    {
                        EventLog.WriteEntry("Connected to local AldaTor Management REST service.");
                    }

                    Log.Information("Local host's autojoin configuration is set to {AutoJoin}.", localHost.AutoJoin);

                    // AutoJoin being off is only warned about, and the watchdog keeps running
                    // regardless.
                    if (!localHost.AutoJoin)
                    {
                        if (_runAsService)
                        {
                            EventLog.WriteEntry("The local AldaTor service is not configured to automatically join on start; it will not automatically rejoin the store after an Azure maintenance event.", EventLogEntryType.Warning);
                        }
                    }

                    return;
                }
                catch (Exception e)
                {
                    lastException = e;
                }

                if (sw.Elapsed >= maxWaitBeforeGivingUp)
                {
                    break;
                }

                await Task.Delay(10000, ct);
            }

            // Reached only after the time limit; lastException holds the most recent failure.
            Log.Warning(lastException, "Error connecting to local AldaTor Management REST service.");
            if (_runAsService)
            {
                EventLog.WriteEntry("Error connecting to local AldaTor Management REST service: " + lastException.Message, EventLogEntryType.Warning);
            }
        }

        private async Task<MaintenanceStateRecord> HandleNewMaintenanceEventAsync(
            ScheduledEvent e,
            ScheduledEventsClient client,
            CancellationToken cancellationToken)
        {
            if (_runAsService)
            {
                EventLog.WriteEntry("A new Azure maintenance event has been scheduled. Event Id: " + e.EventId + ", type: " + e.EventType);
            }

            Log.Warning(
                "New Azure scheduled maintenance detected: " +
                "EventID: {EventId}, " +
                "EventStatus: {EventStatus}, " +
                "EventType: {EventType}, " +
                "ResourceType: {ResourceType}, " +
                "NotBefore: {NotBefore}, " +
                "Description: \"{Description}\", " +
                "EventSource: {EventSource}",
                e.EventId,
                e.EventStatus,
                e.EventType,
                e.ResourceType,
                e.NotBefore,
                e.Description,
                e.EventSource);

            foreach (string resource in e.Resources) // probably only going to be one
            {
                Log.Information("Affected Azure Resource ID: {Resource}", resource);
            }

            // See https://learn.microsoft.com/en-us/azure/virtual-machines/linux/scheduled-events?tabs=userinitiated%2Clinux

            if (e.EventStatus == "Started")
            {
                // An event already under way is only recorded; because
                // RestartOnMaintenanceCompletion is false, its completion starts nothing.
                Log.Information("New maintenance event has already started. No action taken.");
                return new MaintenanceStateRecord
                {
                    RestartOnMaintenanceCompletion = false,
                    ScheduledEvent = e,
                    HostId = null
                };
            }

            // Take action to prepare for the maintenance event.

            (bool restartServiceAfterMaintenance, string hostId) =
                await StopAldaTorServiceAsync(e, cancellationToken);

            // if service will not be running during maintenance (or will be recycled), just end this maintenance event

            if (e.EventType == "Terminate" || e.EventType == "Preempt" || e.EventType == "Redeploy")
            {
                // When a lock is held, it is released after a two-minute pause that ignores
                // cancellation, and the record then plans no restart and holds no lock. With no
                // lock, the restart flag stays as returned.
                if (hostId != null)
                {
                    // give Azure a chance to shutdown the host OS so that multiple
                    // hosts in the same fault domain don't try to restart together

                    await Task.Delay(120000);

                    AldaTorMaintenanceLock.ReleaseMaintenanceLock(hostId);
                    restartServiceAfterMaintenance = false;
                    hostId = null;
                }
            }

            // Advise the metadata service that it can proceed with maintenance
            
            Log.Information("Advising Azure to proceed with maintenance.");
            // Approval is sent for every event that had not started, including ones where nothing
            // was stopped. A failed request is logged unless shutdown is under way; in that case
            // the exception propagates.
            var approval = new ScheduledEventsApproval();
            approval.StartRequests.Add(new StartRequest(e.EventId));
            try
            {
                await client.ExpediteScheduledEventsAsync(approval, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Log.Warning(ex, "Unable to advise Azure to proceed with maintenance.");
            }

            // This record decides completion handling: the restart flag and HostId come from
            // StopAldaTorServiceAsync, possibly cleared above.
            return new MaintenanceStateRecord
            {
                RestartOnMaintenanceCompletion = restartServiceAfterMaintenance,
                ScheduledEvent = e,
                HostId = hostId
            };
        }

        /// <summary>
        /// Take action to prepare for the maintenance event.
        /// </summary>
        private async Task<(bool restartServiceAfterMaintenance, string hostId)> StopAldaTorServiceAsync(
            ScheduledEvent e, CancellationToken ct)
        {
            // A missing or non-running service returns (false, null): nothing was stopped, so
            // nothing is restarted later.
            ServiceController sc = GetServiceController(SERVICE_NAME);
            if (sc == null)
            {
                Log.Information("AldaTor service not found.");
                return (false, null);
            }
            ServiceControllerStatus serviceStatus = sc.Status;

            Log.Information("AldaTor Service status is currently {ServiceStatus}", serviceStatus);
            if (serviceStatus != ServiceControllerStatus.Running)
            {
                return (false, null);
            }

            // Set from the local host record, and kept only on the Active path, where it names the
            // host for later lock touches and release.
            string hostId = null;

            try
            {
                IList<HostStatusRecord> hosts = await _mgtRestClient.GetHostListAsync(ct);
                // SingleOrDefault throws when more than one host is marked local; that case and a
                // missing local host both land in the catch, which still stops the service.
                HostStatusRecord localHost = hosts.SingleOrDefault(h => h.IsLocal);
                if (localHost == null)
                {
                    throw new KeyNotFoundException("Unable to find local host.");
                }
                hostId = localHost.HostId;
                Log.Information("Local host status is {HostStatus}", localHost.Status);

                if (localHost.Status == HostStatus.Active)
                {
                    // With a single active host, the method returns before stopping anything, so
                    // the service keeps running through maintenance and no restart is planned.
                    if (hosts.Count(h => h.Status == HostStatus.Active) == 1)
                    {
                        Log.Information("This is the only active host in the store. No management actions will be taken.");
                        return (false, null);
                    }

                    // A null NotBefore becomes DateTime.MinValue, giving a negative lead time and
                    // the no-leave branch. Example: NotBefore 15 minutes away with a 10-minute
                    // minimum takes the leave path, while 5 minutes away does not.
                    if ((e.NotBefore ?? DateTime.MinValue) - DateTime.UtcNow > _minTimeToPerformLeave)
                    {
                        // Cancellation here or in the polling below is an exception caught by the
                        // general catch, so the service is still stopped.
                        await AldaTorMaintenanceLock.WaitForMaintenanceLockAsync(localHost.HostId, ct);

                        Log.Information("Issuing Leave command to local host.");
                        await _mgtRestClient.IssueHostCommand("leave", ct);

                        var sw = Stopwatch.StartNew();
                        HostStatusRecord localHostNow = localHost;
                        bool leaveCompleted = false;
                        // Polls once a second, and a status other than Leaving or Active counts as
                        // done and adds a 30-second settle wait. The do-while tests elapsed time
                        // after each poll and gives up after about five minutes.
                        do
                        {
                            await Task.Delay(1000, ct);

                            localHostNow = await _mgtRestClient.GetLocalHostStatusAsync(ct);
                            if (localHostNow.Status != HostStatus.Leaving &&
                                localHostNow.Status != HostStatus.Active)
                            {
                                Log.Information("Local host is no longer leaving nor active: Current host status: {HostStatus}. Waiting 30 seconds for load balancing to complete on surviving hosts.", localHostNow.Status);
                                await Task.Delay(30_000, ct);
                                leaveCompleted = true;
                                break;
                            }

                        } while (sw.Elapsed <= TimeSpan.FromMinutes(5));

                        if (!leaveCompleted)
                        {
                            Log.Warning("Leave operation failed to complete after 5 minutes. Proceeding with service shutdown. Current host status: {HostStatus}", localHostNow.Status);
                        }
                    }
                    else
                    {
                        Log.Information("Not enough time for leave operation. Minimum needed is {MinTimeToPerformLeave}.", _minTimeToPerformLeave);
                        // Without time to leave, the lock is only attempted; the stop goes ahead
                        // either way, and hostId is kept.
                        if (AldaTorMaintenanceLock.TryGetMaintenanceLock(localHost.HostId))
                        {
                            Log.Information("Maintenance lock object has been set in AldaTor service.");
                        }
                        else
                        {
                            Log.Warning("Another host holds the maintenance lock object in the AldaTor service. Proceeding with service shutdown due to lack of time.");
                        }
                    }
                }
                else
                {
                    // A host that is not Active reports no host ID, yet the service is still
                    // stopped below and marked for restart.
                    hostId = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error leaving the AldaTor store. Proceeding with service shutdown.");
            }

            Log.Information("Stopping AldaTor service.");
            // WaitForStatus without a timeout blocks until the service reports Stopped.
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped);

            return (true, hostId);
        }

        /// <summary>
        /// Runs synchronously on the worker, so one restart can hold up polling for about four
        /// minutes: up to two waiting for Running and two for load balancing.
        /// </summary>
        private void HandleMaintenanceCompletion(
            MaintenanceStateRecord maintState,
            CancellationToken ct)
        {
            if (_runAsService)
            {
                EventLog.WriteEntry("Azure maintenance event has completed. Starting AldaTor service. EventId: " + maintState.ScheduledEvent.EventId);
            }

            if (maintState.RestartOnMaintenanceCompletion)
            {
                Log.Warning("Azure maintenance event has completed. Starting AldaTor service. EventId: {EventId}",
                    maintState.ScheduledEvent.EventId);

                // A missing service returns here without releasing the lock.
                ServiceController sc = GetServiceController(SERVICE_NAME);
                if (sc == null)
                {
                    Log.Information("AldaTor service not found.");
                    return;
                }
                sc.Start();

                // if service doesn't restart within two minutes... it won't auto-join... and some human will have to intervene

                try
                {
                    // WaitForStatus throws on timeout. The exception is swallowed, and Refresh
                    // re-reads the status because ServiceController caches it.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                }
                sc.Refresh();

                if (sc.Status != ServiceControllerStatus.Running)
                {
                    Log.Warning("The AldaTor service failed to restart after 2 minutes.");
                }
                else
                {
                    Log.Information("AldaTor service restarted. Waiting 2 minutes for store load balancing.");
                    // The wait ends early on shutdown; ThrowIfCancellationRequested then throws,
                    // which skips the lock release below and ends the polling loop.
                    ct.WaitHandle.WaitOne(TimeSpan.FromMinutes(2));
                    ct.ThrowIfCancellationRequested();
                }

                // Release runs after the settle wait or right after a failed restart, and its
                // errors are only logged.
                try
                {
                    if (maintState.HostId != null)
                    {
                        AldaTorMaintenanceLock.ReleaseMaintenanceLock(maintState.HostId);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error removing maintenance lock object from AldaTor service.");
                }
            }
            else
            {
                Log.Warning("Azure maintenance event has completed. No AldaTor management actions need to be performed. EventId: {EventId}",
                    maintState.ScheduledEvent.EventId);
            }
        }

        /// <summary>
        /// Standard ServiceBase disposal: the container is disposed only on explicit disposal, then
        /// the base class is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This ServiceName identifies this process to the Service Control Manager and differs from
        /// SERVICE_NAME, the service it controls.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "sydavan_azure_watchdog";
        }
    }
}
