/*
 * Connects a worker process to service events for one grid ID and republishes them as .NET events.
 * The constructor loads the grid description. Start may run only once per instance; it hooks the
 * exit of the local service process, registers one callback per service signal, and registers the
 * readiness handler. Each callback builds fresh event arguments and calls a protected virtual On
 * method, which raises the event only when it has subscribers, so subclasses can intercept any
 * signal. Failures to watch the service process are logged as warnings and never thrown.
 */
using Microsoft.Extensions.Logging;

using Aldator.Client.Attributes;
using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// Listens for AldaTor service events
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class InvocationGridEventListener
    {
        /// <summary>
        /// These are the process names searched for the local service, without extension. The
        /// Windows name is used on Windows and the other name on every other platform.
        /// </summary>
        private const string SERVICE_EXE_WIN = "sydavan_svr";
        private const string SERVICE_EXE_LINUX = "sossd";

        private readonly GridConnection _conn;
        /// <summary>
        /// Set by the first Start call and never cleared, so a second call throws instead of
        /// registering the handlers twice.
        /// </summary>
        private bool _started;
        private uint _igId;
        private ILogger _logger;

        /// <summary>
        /// Gets the InvocationGrid we're listening to.
        /// </summary>
        public InvocationGrid InvocationGrid { get; }

        /// <summary>
        /// Triggers whenever a service does an orderly shut down.
        /// </summary>
        public event EventHandler<EventArgs> ShutdownRaised;

        /// <summary>
        /// Triggers whenever a client signals this IG with SignalIg.
        /// </summary>
        public event EventHandler<EventArgs> Signaled;

        /// <summary>
        /// Triggers whenever a client signals this IG with SignalIgMeta.
        /// </summary>
        public event EventHandler<EventArgs> MetaSignaled;

        /// <summary>
        /// Triggers whenever a client sends the run simulation signal
        /// </summary>
        public event EventHandler<RunSimulationEventArgs> RunSimulation;

        /// <summary>
        /// Triggers whenever a client sends the rekey simulation signal
        /// </summary>
        public event EventHandler<EventArgs> RekeySimulation;

        /// <summary>
        /// Triggers whenever a client sends the start recording signal
        /// </summary>
        public event EventHandler<EventArgs> StartRecording;

        /// <summary>
        /// Triggers whenever a client sends the stop recording signal
        /// </summary>
        public event EventHandler<EventArgs> StopRecording;

        /// <summary>
        /// Triggers whenever the Aldator grid service exits.
        /// </summary>
        public event EventHandler<EventArgs> AldatorServiceExited;

        /// <summary>
        /// Creates a new Invocation Grid event listener instance
        /// </summary>
        /// <param name="gridConnection"></param>
        /// <param name="igId"></param>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public InvocationGridEventListener(GridConnection gridConnection, uint igId, ILogger logger)
        {
            _conn = gridConnection ?? throw new ArgumentNullException(nameof(gridConnection));
            _igId = igId;
            _logger = logger;

            // The grid description is fetched from the service at construction, before any events
            // are hooked, and if that lookup throws, no listener is created.
            InvocationGrid = InvocationGridManager.RetrieveInvocationGridObject(gridConnection, igId);
        }

        /// <summary>
        /// Starts listening for events
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Start()
        {
            if (_started)
            {
                throw new InvalidOperationException($"{nameof(InvocationGridEventListener)} is already started.");
            }

            // The flag is set before any hooking, so even a Start that throws partway cannot be
            // repeated.
            _started = true;

            // Process monitoring is hooked first, and because it logs instead of throwing, the
            // service handlers below are still registered when it fails.
            MonitorAldatorService();

            // Each callback receives the object key of its signal, but only the run-simulation
            // callback reads it.
            ServiceEvents.SetInvocationGridHandlers(_conn, _igId,
                                                onSignal: HandleIgSignal,
                                                onMetaSignal: HandleIgMetaSignal,
                                                onStop: HandleIgStop,
                                                onRunSimulation: HandleRunSimulation,
                                                onRekeySimulation: HandleRekeySimulation,
                                                onStartRecording: HandleStartRecording,
                                                onStopRecording: HandleStopRecording);

            // Registered under the fixed operation name, so each worker answers a readiness query
            // for this grid ID with 1.
            ServiceEvents.SetInvokeOnceHandler(_igId, IgReadyInvokeOnceHandler.IgReadyOperationName,
                        new IgReadyInvokeOnceHandler(_conn, _logger));
        }

        /// <summary>
        /// Triggers the ShutdownRaised event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnShutdownRaised(EventArgs e) => ShutdownRaised?.Invoke(this, e);
        /// <summary>
        /// The service's stop signal surfaces to subscribers as ShutdownRaised.
        /// </summary>
        private void HandleIgStop() => OnShutdownRaised(new EventArgs());

        /// <summary>
        /// Triggers the Signaled event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnSignaled(EventArgs e) => Signaled?.Invoke(this, e);

        /// <summary>
        /// Triggers the MetaSignaled event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnMetaSignaled(EventArgs e) => MetaSignaled?.Invoke(this, e);

        /// <summary>
        /// Triggers the RunSimulation event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnRunSimulation(RunSimulationEventArgs e) => RunSimulation?.Invoke(this, e);

        /// <summary>
        /// Triggerst the RekeySimulation event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnRekeySimulation(EventArgs e) => RekeySimulation?.Invoke(this, e);

        /// <summary>
        /// Triggers the StartRecording event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnStartRecording(EventArgs e) => StartRecording?.Invoke(this, e);

        /// <summary>
        /// Triggers the StopRecording event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnStopRecording(EventArgs e) => StopRecording?.Invoke(this, e);

        /// <summary>
        /// The key passed with a signal is discarded, and subscribers receive empty arguments.
        /// </summary>
        private void HandleIgSignal(ObjectKey igObjKey) => OnSignaled(new EventArgs());

        private void HandleIgMetaSignal(ObjectKey igObjKey) => OnMetaSignaled(new EventArgs());

        private void HandleRunSimulation(ObjectKey objKey)
        {
            // The key carries the simulation time, the iteration size in milliseconds and the
            // flags, which an extension unpacks into a tuple.
            var (simTime, iterTime, flags) = objKey.ToSimulationEventArgs();

            var args = new RunSimulationEventArgs
            {
                SimulationIterationSizeMS = iterTime,
                SimulationTime = simTime,
                SimulationFlags = flags,
            };            

            OnRunSimulation(args);
        }

        private void HandleRekeySimulation(ObjectKey objKey)
        {
            OnRekeySimulation(new EventArgs());
        }

        private void HandleStartRecording(ObjectKey objKey)
        {
            OnStartRecording(new EventArgs());
        }

        private void HandleStopRecording(ObjectKey objKey)
        {
            OnStopRecording(new EventArgs());
        }

        private void MonitorAldatorService()
        {
            // Any platform other than Windows, macOS included, is searched for the Linux process
            // name.
            var serviceName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? SERVICE_EXE_WIN
                : SERVICE_EXE_LINUX;

            try
            {
                var matchingProcesses = Process.GetProcessesByName(serviceName);

                // Only a single match can be hooked without ambiguity. Zero or several matches are
                // logged with distinct event IDs, and no exit hook is attached.
                if (matchingProcesses.Length == 1)
                {
                    var process = matchingProcesses[0];

                    // Exited is raised only when EnableRaisingEvents is true. It is raised on a
                    // thread-pool thread, so AldatorServiceExited subscribers may run on a
                    // different thread than Start.
                    process.EnableRaisingEvents = true;
                    // The lambda forwards the process's own event arguments instead of fresh ones.
                    process.Exited += (sender, e) => OnAldatorServiceExited(e);

                    _logger.LogInformation(1401,
                        message: "Successfully hooked the AldaTor service's process exit event");
                }
                else if (matchingProcesses.Length > 1)
                {
                    _logger.LogWarning(1402,
                        message: "Unable to hook into AldaTor service's exit event. Multiple {serviceName} processes were found.",
                        serviceName);
                }
                else
                {
                    _logger.LogWarning(1403,
                        message: "Unable to hook into AldaTor service's exit event. A {serviceName} process was not found.",
                        serviceName);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the process lookup or the hooking is reduced to a warning, so
                // Start goes on to register the service handlers.
                _logger.LogWarning(1404,
                        message: "Unable to hook into AldaTor service's exit event ({ErrMessage}). This worker process may not " +
                                 "shut down automatically if the AldaTor service is stopped. (This warning can be ignored during debugging)",
                        ex.Message);
            }
        }

        /// <summary>
        /// Triggers the AldatorServiceExited event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnAldatorServiceExited(EventArgs e) => AldatorServiceExited?.Invoke(this, e);

    }
}
