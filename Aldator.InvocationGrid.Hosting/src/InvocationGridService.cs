/*
 * Runs one Invocation Grid worker inside the .NET generic host and relays grid events to the host
 * and to user code. The constructor reads the grid id and server port from SYDAVAN_IG_ID and
 * SYDAVAN_SERVER_PORT and throws if either is missing or not a number, so both must be set before the
 * host creates the service. ExecuteAsync connects to the store, builds an event listener for that
 * grid id and subscribes handlers. It then lets the user's IInvocationGridStartup configure the
 * connection and starts the listener. Shutdown, plain signal and service-exit events stop the host
 * application; metadata, simulation and recording events are passed on through the static
 * InvocationGridSignals events.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Aldator.Client;
using Aldator.Client.GridDeployment;

namespace Aldator.InvocationGrid.Hosting
{
    /// <summary>
    /// Represents an Invocation Grid running as a .NET background service.
    /// </summary>
    public class InvocationGridService : BackgroundService
    {
        private readonly ILogger<InvocationGridService> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IInvocationGridStartup _igStartup;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Set once in the constructor from the environment and read afterwards by ExecuteAsync and
        /// every event handler for logging.
        /// </summary>
        private uint _igId;
        private uint _serverPort;
        /// <summary>
        /// Assigned in ExecuteAsync, and it is the connection handed to the user's startup code.
        /// </summary>
        private GridConnection _gridConn;
        private IHostApplicationLifetime _hostApplicationLifetime;
        /// <summary>
        /// Filled from the grid object once the listener is built, and later passed on with
        /// metadata signals.
        /// </summary>
        private string _igName;

        /// <summary>
        /// Initializes a new instance of the <see cref="InvocationGridService"/> class.
        /// </summary>
        /// <param name="logger">The logger to use</param>
        /// <param name="loggerFactory">The logger factory to use</param>
        /// <param name="hostApplicationLifetime">The host application lifetime object</param>
        /// <param name="igStartup">The IG startup class used to initialize the worker process</param>
        /// <param name="config">The host configuration.</param>
        public InvocationGridService(ILogger<InvocationGridService> logger, ILoggerFactory loggerFactory, IHostApplicationLifetime hostApplicationLifetime, IInvocationGridStartup igStartup, IConfiguration config)
        {
            _logger = logger;
            _loggerFactory = loggerFactory;
            _configuration = config;
            _hostApplicationLifetime = hostApplicationLifetime;
            _igStartup = igStartup;
            // Set on GridConnection in the constructor, before ExecuteAsync opens any connection.
            GridConnection.SetLoggerFactory(loggerFactory);

            // The supervising IG bootstrapping service is expected to set environment variables before the IG
            // executable is launched to provide information about how to connect to the local AldaTor service
            // and which IG is currently being launched.

            var igIdSetting = Environment.GetEnvironmentVariable("SYDAVAN_IG_ID");
        
            // A missing, empty or whitespace-only value is handled the same way: the error is
            // logged and then thrown, so host construction fails before ExecuteAsync ever runs.
            if (string.IsNullOrWhiteSpace(igIdSetting))
            {
                _logger.LogError("The SYDAVAN_IG_ID environment variable was not found.");

                throw new ArgumentException("The SYDAVAN_IG_ID environment variable was not found.");
            }
            else
            {
                // uint.TryParse rejects negative, non-numeric and out-of-range text; for example,
                // "42" gives id 42, while "-1" or "abc" is logged and thrown.
                if (uint.TryParse(igIdSetting, out var igId))
                {
                    _igId = igId;
                }
                else
                { 
                    _logger.LogError("Invalid Invocation Grid ID '{IgId}' was assigned to the SYDAVAN_IG_ID environment variable.", igIdSetting);

                    throw new ArgumentException("Invalid Invocation Grid ID '" + igIdSetting + "' was assigned to the SYDAVAN_IG_ID environment variable.");
                }
            }

            var serverPortSetting = Environment.GetEnvironmentVariable("SYDAVAN_SERVER_PORT");

            if (string.IsNullOrWhiteSpace(serverPortSetting))
            {
                _logger.LogError("The SYDAVAN_SERVER_PORT environment variable was not found.");

                throw new ArgumentException("The SYDAVAN_SERVER_PORT environment variable was not found.");
            }
            else
            {
                // The port is parsed as a uint, so any value up to 4294967295 passes here; it is
                // used only as text when building the connection string.
                if (uint.TryParse(serverPortSetting, out var serverPort))
                {
                    _serverPort = serverPort;
                }
                else
                {
                    _logger.LogError("Invalid server port '{ServerPort}' was assigned to the SYDAVAN_SERVER_PORT environment variable.", serverPortSetting);

                    throw new ArgumentException("Invalid server port '" + serverPortSetting + "' was supplied to the SYDAVAN_SERVER_PORT environment variable.");
                }
            }
        }

        /// <summary>
        /// Executes the service.
        /// </summary>
        /// <param name="stoppingToken">The service cancellation token</param>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The configuration key aldatorConnString takes precedence; if it is absent or blank,
            // the worker connects to the local service on the port taken from the environment.
            var connString = _configuration.GetValue<string>("aldatorConnString");

            if (string.IsNullOrWhiteSpace(connString))
            {
                connString = $"bootstrapGateways={IPAddress.Loopback}:{_serverPort}";
            }
            else
            {
                // A configured string may contain the literal placeholder {serverPort}, which is
                // replaced by the environment port; a string without the placeholder is used
                // unchanged.
                connString = connString.Replace("{serverPort}", _serverPort.ToString());
            }

            // Registers with the AldaTor service and creates global signal listeners and registers shared objects.
            _gridConn = await GridConnection.ConnectAsync(connString);
            InvocationGridEventListener igEl;

            try
            {
                // Building the listener looks up the grid object for _igId; an
                // ObjectNotFoundException is logged and then rethrown, so ExecuteAsync faults.
                igEl = new InvocationGridEventListener(_gridConn, _igId, _logger);
                _igName = igEl.InvocationGrid.Name;
            }
            catch (ObjectNotFoundException)
            {
                _logger.LogError("InvocationGrid object for IG {IgId} was not found in the AldaTor Service. Exiting.", _igId);

                throw;
            }

            // All handlers are attached before igEl.Start below, so they are already in place when
            // the listener begins delivering events.
            igEl.ShutdownRaised += IgEventListener_ShutdownRaised;
            igEl.Signaled += IgEventListener_Signaled;
            igEl.MetaSignaled += IgEventListener_MetaSignaled;
            igEl.RunSimulation += IgEventListener_RunSimulation;
            igEl.RekeySimulation += IgEventListener_RekeySimulation;
            igEl.StartRecording += IgEventListener_StartRecording;
            igEl.StopRecording += IgEventListener_StopRecording;
            igEl.AldatorServiceExited += IgEventListener_AldatorServiceExited;

            try
            {
                // This can be used to instantiate and register InvocationGridRemoteObjects.
                _igStartup.Configure(_gridConn, _logger, igEl.InvocationGrid.StartupParam, igEl.InvocationGrid.Name);
            }
            catch (Exception ex)
            {
                // Exceptions from the user's Configure are logged and swallowed, so the listener
                // still starts even if that setup is incomplete.
                _logger.LogError(ex, "Unhandled exception in IG's Startup.Configure method.");
            }

            // Start is not awaited, so ExecuteAsync completes here; the host keeps running
            // afterwards until something calls StopApplication, such as the handlers below.
            igEl.Start(); // Now we await signals from the AldaTor Service and respond accordingly.
        }

        private void IgEventListener_AldatorServiceExited(object sender, EventArgs e)
        {
            _logger.LogInformation("The local AldaTor service process has exited. Stopping worker process for IG {IgId}.", _igId);
            // StopApplication only requests host shutdown and returns at once; the host then stops
            // its services.
            _hostApplicationLifetime.StopApplication();
        }

        private void IgEventListener_ShutdownRaised(object sender, EventArgs e)
        {
            _logger.LogInformation("IG shutdown event received from AldaTor service for IG {IgId}", _igId);

            _hostApplicationLifetime.StopApplication();
        }

        private void IgEventListener_Signaled(object sender, EventArgs e)
        {
            _logger.LogInformation("IG signal event received from AldaTor service for IG {IgId}", _igId);

            // A plain signal is handled the same way as a shutdown event: it is logged and the
            // host is asked to stop.
            _hostApplicationLifetime.StopApplication(); 
        }

        private void IgEventListener_MetaSignaled(object sender, EventArgs e)
        {
            _logger.LogInformation("IG metadata signal event received from AldaTor service for IG {IgId}", _igId);

            // Unlike the simulation handlers, this builds new arguments that carry the host
            // lifetime, id, name and logger, so user code can stop the host itself.
            InvocationGridSignals.HandleMetaSignal(this, _hostApplicationLifetime, _igId, _igName, _logger);
        }

        private void IgEventListener_RekeySimulation(object sender, EventArgs e)
        {
            _logger.LogTrace("IG simulation rekey signal event received from AldaTor service for IG {IgId}", _igId);

            // Simulation and recording events are logged only at Trace level and forwarded with
            // this service as the sender in place of the listener; the event arguments pass
            // through unchanged.
            InvocationGridSignals.HandleRekeySimulation(this, e);
        }

        private void IgEventListener_RunSimulation(object sender, RunSimulationEventArgs e)
        {
            _logger.LogTrace("IG run simulation signal event received from AldaTor service for IG {IgId}", _igId);

            InvocationGridSignals.HandleRunSimulation(this, e); 
        }

        private void IgEventListener_StartRecording(object sender, EventArgs e)
        {
            _logger.LogTrace("IG simulation start recording event received from AldaTor service for IG {IgId}", _igId);

            InvocationGridSignals.HandleStartRecording(this, e); 
        }

        private void IgEventListener_StopRecording(object sender, EventArgs e)
        {
            _logger.LogTrace("IG simulation stop recording event received from AldaTor service for IG {IgId}", _igId);

            InvocationGridSignals.HandleStopRecording(this, e); 
        }
    }
}
