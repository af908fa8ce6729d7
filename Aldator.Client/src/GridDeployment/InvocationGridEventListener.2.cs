using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Aldator.Client.Net;

namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// This class supports the creation of an application started SOGA deployed within an Invocation Grid.
    ///
    /// It must be assumed that in order to have a .NET client application started in an Invocation Grid, that the .NET
    /// client application must be local to the node (i.e. not running remote but within the same host machine) that is
    /// handling the communication with the SOC process.
    ///
    /// The constructor will throw an exception if there is any connection or other error with the
    /// Aldator server(s)
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class InvocationGridEventListener
    {
        private const string SERVICE_EXE_WIN = "sydavan_svr";
        private const string SERVICE_EXE_LINUX = "sossd";

        private readonly GridConnection _conn;
        private bool _started = false;
        private uint _igId;

        private ILogger _logger;

        /// <summary>
        /// The configured InvocationGrid object in this SOGA
        /// </summary>
        public InvocationGrid InvocationGrid { get; }

        /// <summary>
        /// The Invocation Grid this object is monitoring.
        /// </summary>
        /// <param name="gridConnection"></param>
        /// <param name="igId"></param>
        /// <param name="logger"></param>
        public InvocationGridEventListener(GridConnection gridConnection, uint igId, ILogger logger)
        {
            _conn = gridConnection ?? throw new ArgumentNullException(nameof(gridConnection));
            _igId = igId;
            _logger = logger;
            InvocationGrid = InvocationGridManager.RetrieveInvocationGridObject(gridConnection, igId);
        }

        /// <summary>
        /// This method should be called after the SOGA and all the SOGA's dependencies are configured, initialized and
        /// are ready to handle new grid connections.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                throw new InvalidOperationException($"{nameof(InvocationGridEventListener)} is already started.");
            }

            _started = true;

            // Kill the SOGA if the AldaTor service stops
            MonitorAldatorService();

            ServiceEvents.SetInvocationGridHandlers(
                _conn,
                _igId,
                HandleIgSignal,
                HandleIgMetaSignal,
                HandleIgStop,
                HandleRunSimulation,
                HandleRekeySimulation,
                HandleStartRecording,
                HandleStopRecording);

            ServiceEvents.SetInvokeOnceHandler(_igId, IgReadyInvokeOnceHandler.IgReadyOperationName,
                new IgReadyInvokeOnceHandler(_conn, _logger));
        }

        public event EventHandler<EventArgs> ShutdownRaised;

        protected virtual void OnShutdownRaised(EventArgs e)
        {
            ShutdownRaised?.Invoke(this, e);
        }

        private void HandleIgStop()
        {
            OnShutdownRaised(new EventArgs());
        }

        public event EventHandler<EventArgs> Signaled;

        protected virtual void OnSignaled(EventArgs e)
        {
            Signaled?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> MetaSignaled;

        protected virtual void OnMetaSignaled(EventArgs e)
        {
            MetaSignaled?.Invoke(this, e);
        }

        public event EventHandler<RunSimulationEventArgs> RunSimulation;

        protected virtual void OnRunSimulation(RunSimulationEventArgs e)
        {
            RunSimulation?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> RekeySimulation;

        protected virtual void OnRekeySimulation(EventArgs e)
        {
            RekeySimulation?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> StartRecording;

        protected virtual void OnStartRecording(EventArgs e)
        {
            StartRecording?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> StopRecording;

        protected virtual void OnStopRecording(EventArgs e)
        {
            StopRecording?.Invoke(this, e);
        }

        private void HandleIgSignal(ObjectKey igObjKey)
        {
            OnSignaled(new EventArgs());
        }

        private void HandleIgMetaSignal(ObjectKey igObjKey)
        {
            OnMetaSignaled(new EventArgs());
        }

        private void HandleRunSimulation(ObjectKey objKey)
        {
            (var simTime, var iterSize, var simFlags) = objKey.ToSimulationEventArgs();

            var e = new RunSimulationEventArgs()
            {
                SimulationIterationSizeMS = iterSize,
                SimulationTime = simTime,
                SimulationFlags = simFlags
            };
            OnRunSimulation(e);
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
            // This is more of a 'best effort' approach. This will possibly not detect the process exit. But it works for
            // supported deployment scenarios. User code should not take dependencies on SOGA processes exiting; that
            // should not be part of the API contract. The best option is to use system timeout detection to
            // kill/clean-up SOGA processes.
            var isWin = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            var serviceProcName = isWin ? SERVICE_EXE_WIN : SERVICE_EXE_LINUX;

            try
            {
                Process[] procs = Process.GetProcessesByName(serviceProcName);
                if (procs.Length == 1)
                {
                    Process p = procs[0];
                    p.EnableRaisingEvents = true; // must set this after the process has started
                    p.Exited += (sender, e) => OnAldatorServiceExited(e);
                    _logger.LogInformation(new EventId(LoggingEvents.HookedSydavanServiceExit),
                        "Successfully hooked the AldaTor service's process exit event");
                }
                else if (procs.Length > 1)
                {
                    _logger.LogWarning(new EventId(LoggingEvents.WarnMultipleSydavanServices),
                        "Unable to hook into AldaTor service's exit event. Multiple {serviceName} processes were found.",
                        serviceProcName);
                }
                else
                {
                    _logger.LogWarning(new EventId(LoggingEvents.WarnSydavanServiceNotFound),
                        "Unable to hook into AldaTor service's exit event. A {serviceName} process was not found.",
                        serviceProcName);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(new EventId(LoggingEvents.CantHookIntoSydavanService),
                    "Unable to hook into AldaTor service's exit event ({ErrMessage}). This worker process may not shut down " +
                    "automatically if the AldaTor service is stopped. (This warning can be ignored during debugging)",
                    e.Message);
            }
        }

        public event EventHandler<EventArgs> AldatorServiceExited;

        protected virtual void OnAldatorServiceExited(EventArgs e)
        {
            AldatorServiceExited?.Invoke(this, e);
        }
    }
}
