/*
 * Runs the simulation mode of a deployment by keeping two copies of its state in step: a
 * Simulation row in the database and one SimulationStateControl object in a grid cache.
 * ProcessSimulationCommand loads the deployment, creates the row if needed, and applies the
 * command and request settings to the row. It then updates or creates the cached object, and saves
 * the row last. GetSimulationParameters and GetSimulationStatus read the cached object first, and
 * the parameters call writes a differing status back to the row. The cache time fields hold Unix
 * numbers, which a private helper converts back to DateTimeOffset values.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Aldator.Client;
using Aldator.Connectors.Common.MessageRecording;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.Recording;

namespace Aldator.Modules.WebService.ServiceLayer.Simulation
{
    /// <summary>
    /// The base class supplies GetAsync, AddAsync and UpdateAsync over the cache that the overrides
    /// below name and build.
    /// </summary>
    public class SimulationService : DeploymentCrudService<SimulationStateControl>, ISimulationService
    {
        private readonly DataLayer.EfCode.DataContext       _context;
        private readonly           IMessageRecordingService         _messageRecordingService;
        private readonly ILogger<SimulationService> _logger;
        private bool _isMsgRecIGTrackingRegistered = false;



        public SimulationService(DataLayer.EfCode.DataContext dataContext, DeploymentService deploymentService, IMessageRecordingService messageRecordingService ,ILogger<SimulationService> logger) : base(deploymentService)
        {
            _context = dataContext;
            _messageRecordingService = messageRecordingService;
            _logger = logger;
        }


        // IMPLEMENTATIONS
        protected override string CacheName => "__aldator_simulation_control";

        /// <summary>
        /// Ignores the item's content and always returns the shared ObjKey, so any add or update
        /// targets the one state-control entry; a null item is rejected first.
        /// </summary>
        protected override string GetKeyForItem(SimulationStateControl item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return SimulationStateControl.ObjKey;
        }

        /// <summary>
        /// Uses camel-case JSON for both directions, matching the DataMember names on
        /// SimulationStateControl.
        /// </summary>
        protected override Cache<string, SimulationStateControl> BuildCache(GridConnection gridConnection, string cacheName)
        {
            var cache = new CacheBuilder<string, SimulationStateControl>(cacheName, gridConnection)
                  // to be compatible for  C#  clients
                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<SimulationStateControl>)
                .Build();

            _logger.LogInformation("[SimulationService] Building the cache with CamelCaseJsonSerialization serializer.");

            return cache;
        }


        /// <summary>
        /// Merges the stored simulation row with the cached state into one snapshot; returns null
        /// when the deployment has no simulation row.
        /// </summary>
        public async Task<SimulationParameters> GetSimulationParameters(string userId, ExternalDeploymentKey deploymentKey)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("userId cannot be blank", nameof(userId));
            }

            // Get the simulation entity
            var depSvc = new DeploymentService(_context);
            var deployment = depSvc.GetDeploymentEntity(userId, deploymentKey);
            // Loads the deployment's simulations explicitly before they are read below.
            _context.Entry(deployment).Collection(d => d.Simulations).Load();

            // SingleOrDefault gives null when no row exists and throws if more than one is stored.
            var sim = deployment.Simulations.SingleOrDefault();
            if (sim != null)
            {
                // Fallbacks used when no cached state exists: zero speedup, Unix epoch as current
                // time, the stored status and NotSet as stop reason.
                double effectiveSpeedup = 0;
                DateTimeOffset currentSimTime = DateTimeOffset.FromUnixTimeMilliseconds(0);
                SimulationStatus controlStatus = sim.Status;
                SimulationStopReason stopReason = SimulationStopReason.NotSet;


                // Get the simulation state control from the cache
                var simState = await GetAsync(deployment, SimulationStateControl.ObjKey);
                // Cached values win over the stored ones, because ProcessSimulationCommand writes
                // the status into the cache on every command.
                if (simState != null)
                {
                    controlStatus = simState.Status;
                    effectiveSpeedup = simState.EffectiveSpeedup;
                    currentSimTime = GetCurrentTime(simState.CurrentSimTime);
                    stopReason = simState.StopReason;

                    // Check if the SimulationControl and the Simulation match - if not, update the Simulation just in case
                    if (sim.Status != controlStatus)
                    {
                        sim.Status = controlStatus;
                        sim.StopReason = stopReason;
                        // Only status and stop reason are written back; all other columns stay as
                        // stored.
                        await _context.SaveChangesAsync();
                    }
                }
                else
                {
                    // With no cached state, a stored Unknown is reported as Stopped, but the row
                    // is not changed.
                    if (sim.Status == SimulationStatus.Unknown)
                    {
                        controlStatus = SimulationStatus.Stopped;
                    }
                }

                return new SimulationParameters
                {
                    Status          = controlStatus,            
                    TargetSpeedup   = sim.TargetSpeedup,
                    EffectiveSpeedup = effectiveSpeedup,
                    StartTime       = sim.StartTime,
                    TimeInterval    = sim.TimeInterval,
                    TimeUnit        = sim.TimeUnit,
                    CheckpointInterval = sim.CheckpointInterval,
                    CurrentTime     = currentSimTime,
                    RecordingId     = sim.RecordingId,
                    EndTime         = sim.EndTime,
                    SimulationType  = sim.SimulationType,
                    StopReason      = stopReason
                };
            }


            // No simulation row means simulation mode was never set up for this deployment.
            return null;
        }


        /// <summary>
        /// Applies one command to the stored simulation row and to the cached state, then saves the
        /// row and returns a fixed status message. An unset StartTime or EndTime (year below 1900,
        /// such as the default value) is replaced, and a CheckpointInterval of 0 is stored as 1.
        /// </summary>
        public async Task<string> ProcessSimulationCommand(string userId, ExternalDeploymentKey deploymentKey, SimulationCommand command, SimulationShortParameters simulationParams)
        {
            string resultMessage = string.Empty;
            bool simRunning = true;

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("userId cannot be blank", nameof(userId));
            }

            var depSvc = new DeploymentService(_context);
            var deployment = depSvc.GetDeploymentEntity(userId, deploymentKey);
            _context.Entry(deployment).Collection(d => d.Simulations).Load();
            // Message recordings are loaded only for playback, the only path that reads them.
            if (simulationParams.SimulationType == SimulationType.MessagePlayback)
            {
                _context.Entry(deployment).Collection(d => d.MessageRecordings).Load();
            }

            if (!_isMsgRecIGTrackingRegistered)
            {
                await _messageRecordingService.RegisterForLifeCycleTracking(deployment.AldatorConnectionString);
            }

            var sim = deployment.Simulations.SingleOrDefault();
            SimulationStateControl controlSim = null;


            // The first command for a deployment creates the row from the request settings.
            // SimulationType starts as Basic here but is overwritten after the switch, and the row
            // reaches the database only through SaveChangesAsync at the end.
            if (sim == null)
            {
                DateTimeOffset endTime;
                // default(DateTimeOffset) has year 1, so an omitted end time takes this branch and
                // runs until SIM_MAXTIME_DTO.
                if (simulationParams.EndTime.Year < 1900)
                {
                    endTime = Aldator.Modules.Common.Constants.SIM_MAXTIME_DTO;
                }
                else
                {
                    endTime = simulationParams.EndTime;
                }
                
                sim = new DataLayer.EfClasses.Simulation
                {
                    DeploymentId = deployment.DeploymentId,
                    Status = simulationParams.Status,
                    TimeInterval = simulationParams.TimeInterval,
                    CheckpointInterval = (simulationParams.CheckpointInterval == 0 ? 1 : simulationParams.CheckpointInterval),
                    TimeUnit = simulationParams.TimeUnit,
                    StartTime = simulationParams.StartTime,
                    TargetSpeedup = simulationParams.TargetSpeedup,
                    RecordingId = simulationParams.RecordingId,
                    EndTime =  endTime ,
                    StopReason = SimulationStopReason.NotSet,
                    SimulationType = SimulationType.Basic
                };
                               
                deployment.Simulations.Add(sim);
            }

            // Get the simulation state control 
            controlSim = await GetAsync(deployment, SimulationStateControl.ObjKey);

            // simRunning only records whether a cached state object exists, not whether its status
            // is Running; it chooses between updating and creating that object below.
            if (controlSim != null)
            {
                simRunning = true;
            }
            else
            {
                simRunning = false;
            }


            // Without an end time in the parameters, the simulation runs until the maximum time.
            var requestedEndTime = simulationParams.EndTime.Year < 1900 ? Aldator.Modules.Common.Constants.SIM_MAXTIME_DTO : simulationParams.EndTime;

            // Each case sets the row's status and the message; time fields change only for Start,
            // Pause, Resume and Stop.
            switch (command)
            {
                case SimulationCommand.Enable:
                    sim.Status = SimulationStatus.Stopped;
                    resultMessage = "Simulation mode is enabled";
                    break;

                case SimulationCommand.Start:
                    sim.Status = SimulationStatus.Running;
                    if (simulationParams.StartTime.Year < 1900)
                    {
                        sim.StartTime = DateTimeOffset.UtcNow;
                    }
                    else
                    {
                        sim.StartTime = simulationParams.StartTime;
                    }
                    if (simulationParams.EndTime.Year < 1900)
                    {
                        sim.EndTime = Aldator.Modules.Common.Constants.SIM_MAXTIME_DTO;
                    }
                    else
                    {
                        sim.EndTime = simulationParams.EndTime;
                    }
                    resultMessage = "Simulation mode has started";
                    break;

                // With cached state, the stop time is the simulation clock, not the wall clock;
                // without it, the current UTC time is used.
                case SimulationCommand.Pause:
                    sim.Status     = SimulationStatus.Paused;
                    sim.StopTime   = simRunning ? GetCurrentTime(controlSim.CurrentSimTime) : DateTimeOffset.UtcNow;
                    resultMessage  = "Simulation mode has paused";
                    break;

                // The simulation restarts from where the cached clock stands, and the end and stop
                // times take the requested end time.
                case SimulationCommand.Resume:
                    sim.Status     = SimulationStatus.Running;
                    sim.StartTime  = simRunning ? GetCurrentTime(controlSim.CurrentSimTime) : DateTimeOffset.UtcNow;
                    sim.StopTime   = requestedEndTime;
                    sim.EndTime = requestedEndTime;
                    resultMessage  = "Simulation mode has resumed";
                    break;

                // Marks the reason as UserRequested so that readers can tell a user stop from
                // other stop reasons.
                case SimulationCommand.Stop:
                    sim.Status          = SimulationStatus.Stopped;
                    sim.StopReason      = SimulationStopReason.UserRequested; // stop command can only be issued  by user = SimulationStopReason.UserRequested;
                    sim.StopTime        = simRunning ? GetCurrentTime(controlSim.CurrentSimTime) : DateTimeOffset.UtcNow;
                    resultMessage       = "Simulation mode has stopped";
                    break;


                case SimulationCommand.Disable:
                    sim.Status = SimulationStatus.Disabled;
                    resultMessage = "Simulation mode has disabled";
                    break;


                // Throws before anything is saved, though a newly created row stays tracked by the
                // context.
                default:
                    throw new NotSupportedException("Unknown simulation command");

            }

            // Every command, Enable and Disable included, overwrites the row's timing, speedup and
            // type with the request values.
            sim.TimeInterval = simulationParams.TimeInterval;
            sim.CheckpointInterval = (simulationParams.CheckpointInterval == 0 ? 1 : simulationParams.CheckpointInterval);
            sim.TimeUnit = simulationParams.TimeUnit;
            sim.TargetSpeedup = simulationParams.TargetSpeedup;
            sim.SimulationType = simulationParams.SimulationType;
            // A recording id is kept only for playback; other types store an empty string.
            if (simulationParams.SimulationType == SimulationType.MessagePlayback)
            {
                sim.RecordingId = simulationParams.RecordingId;
            }
            else
            {
                sim.RecordingId = "";
            }


            // Playback requests are checked only for the commands that map to a message-player
            // command.
            if (simulationParams.SimulationType == SimulationType.MessagePlayback &&  
                command != SimulationCommand.Enable && command != SimulationCommand.Disable)
            {
                var mr = deployment.MessageRecordings.SingleOrDefault(m => m.RecordingId == simulationParams.RecordingId);
                var msgCommand = ConvertSimCommandToMsgPlayerCommand(command);

                // A playback Start needs a recording id. Because this throws before the cache
                // update and SaveChangesAsync, this call saves none of the changes made above.
                if (string.IsNullOrEmpty(simulationParams.RecordingId) 
                    && msgCommand == MessagePlayerCommand.Start)
                {
                    throw new ApplicationException("The input simulation recording Id parameter is null or empty.");
                }

                // For Stop, an empty id in the request object is replaced with a placeholder text
                // instead of rejecting the command.
                if (string.IsNullOrEmpty(simulationParams.RecordingId) 
                    && msgCommand == MessagePlayerCommand.Stop)
                {
                    simulationParams.RecordingId = "not used";
                }
            }

            // Existing cached state is changed in place; for Enable, Disable and Stop the timing
            // fields keep their cached values.
            if (simRunning) {
                if (command == SimulationCommand.Start || command == SimulationCommand.Resume || command == SimulationCommand.Pause) {
                   // Update
                   controlSim.TimeInterval = simulationParams.TimeInterval;
                   controlSim.CheckpointInterval = (simulationParams.CheckpointInterval == 0 ? 1 : simulationParams.CheckpointInterval);
                   controlSim.TimeUnit = simulationParams.TimeUnit;
                   controlSim.TargetSpeedup = simulationParams.TargetSpeedup;
                   controlSim.EffectiveSpeedup = simulationParams.TargetSpeedup;
                   // The cache stores end time as Unix seconds, while CurrentSimTime uses
                   // milliseconds.
                   controlSim.EndTime =  requestedEndTime.ToUnixTimeSeconds();
                   if (command == SimulationCommand.Start)
                    {
                        // Start resets the clock to the start time. For example, a start 1000
                        // seconds after the epoch gives StartTime 1000 and CurrentSimTime 1000000.
                        controlSim.StartTime =  sim.StartTime.ToUnixTimeSeconds();
                        controlSim.CurrentSimTime = sim.StartTime.ToUnixTimeMilliseconds();
                        controlSim.SimulationType = sim.SimulationType;
                        controlSim.RecordingId = sim.RecordingId;
                        controlSim.StopReason = SimulationStopReason.NotSet;
                    }
                }
                else if (command == SimulationCommand.Stop)
                {
                    // Copies the UserRequested reason set in the switch.
                    controlSim.StopReason = sim.StopReason;
                }
                
                // Status is copied for every command, which is what GetSimulationStatus later
                // reports.
                controlSim.Status =  sim.Status;

                // Update the simulation state control object
                var result = await UpdateAsync(deployment, controlSim);
                // A failed update is only logged; the row is still saved below, so the two copies
                // can differ until the next command.
                if (!result)
                {
                    _logger.LogError($"Could not update the simulation state control object in the store");
                }
            }
            else
            {
                // Create the a simulation state control object and add it to the store 
                controlSim = new SimulationStateControl
                {
                    Status = sim.Status,
                    StartTime = sim.StartTime.ToUnixTimeSeconds(),
                    EndTime =  sim.EndTime.ToUnixTimeSeconds(),
                    CurrentSimTime = sim.StartTime.ToUnixTimeMilliseconds(),
                    TimeInterval = simulationParams.TimeInterval,
                    CheckpointInterval = (simulationParams.CheckpointInterval == 0 ? 1 : simulationParams.CheckpointInterval),
                    TimeUnit = simulationParams.TimeUnit,
                    TargetSpeedup = simulationParams.TargetSpeedup,
                    EffectiveSpeedup = simulationParams.TargetSpeedup,
                    RecordingId = sim.RecordingId,
                    SimulationType  = sim.SimulationType,
                    StopReason = SimulationStopReason.NotSet
                };

                // The new cached object takes its status, times, recording id and type from the
                // row just updated, whatever the command, with CurrentSimTime starting at the
                // start time in milliseconds. A failed add is only logged.
                var result = await AddAsync(deployment, controlSim);
                if (!result)
                {
                    _logger.LogError($"Could not add a simulation state control object to the store");
                }
            }

            // Persists the row, including a newly added one, after the cache has been written.
            await _context.SaveChangesAsync();


            return resultMessage;
        }

        /// <summary>
        /// Reads the status from the cache only, never from the database row, and returns Unknown
        /// when no cached object exists. The deployment is loaded from the user and key when the
        /// caller passes null.
        /// </summary>
        public async Task<SimulationStatus> GetSimulationStatus(string userId, ExternalDeploymentKey deploymentKey, DataLayer.EfClasses.Deployment deployment)
        {
            SimulationStatus status = SimulationStatus.Unknown;

            if (deployment is null)
            {
                var depSvc = new DeploymentService(_context);
                deployment = depSvc.GetDeploymentEntity(userId, deploymentKey);
            }

            // Get the simulation state control from the cache
            SimulationStateControl simState = await GetAsync(deployment, SimulationStateControl.ObjKey);

            if (simState != null)
            {
                status = simState.Status;
            }

            return status;
        }

        /// <summary>
        /// Maps the four run commands one to one. Any other command falls back to Start, but the
        /// only caller excludes Enable and Disable.
        /// </summary>
        private MessagePlayerCommand ConvertSimCommandToMsgPlayerCommand(SimulationCommand simCommand)
        {
            MessagePlayerCommand msgCommand = MessagePlayerCommand.Start;
         
            switch (simCommand)
            {
                case SimulationCommand.Start:
                    msgCommand = MessagePlayerCommand.Start;
                    break;
                case SimulationCommand.Stop:
                    msgCommand = MessagePlayerCommand.Stop;
                    break;
                case SimulationCommand.Pause:
                    msgCommand = MessagePlayerCommand.Pause;
                    break;
                case SimulationCommand.Resume:
                    msgCommand = MessagePlayerCommand.Resume;
                    break;
            }

            return msgCommand;
        }

        /// <summary>
        /// Converts a cached millisecond count back to a DateTimeOffset.
        /// </summary>
        private DateTimeOffset GetCurrentTime(long currentUnixTimeMsec)
        {
            DateTimeOffset currentSimTime;
            
            // if it is the Maximum Time
            if (currentUnixTimeMsec > 253402300799999)
            {
                // 253402300799999 is the largest count DateTimeOffset.FromUnixTimeMilliseconds
                // accepts; larger values would throw, so they map to SIM_MAXTIME_DTO.
                currentSimTime = Aldator.Modules.Common.Constants.SIM_MAXTIME_DTO;
            }
            else
            {
                currentSimTime = DateTimeOffset.FromUnixTimeMilliseconds(currentUnixTimeMsec);
            }

            return currentSimTime;
        }

    }
}
