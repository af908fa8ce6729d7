/*
 * Manages the digital twin models of a deployment. It can add them from uploaded resource files,
 * deploy, stop, restart and delete them, list them, and bring the data grid in line with their
 * stored status. Each public overload looks up a Deployment with its modules through
 * IModuleService, either by user, organization and deployment name or by external key, and passes
 * it to a private worker. Starting takes one of two paths chosen by TargetRuntime: rules-based
 * models are loaded into the rules engine cache, and code-based models are started from their
 * package descriptor. Both paths can seed instances from a CSV loader file on first start. Status
 * changes are made on tracked EF entities and saved through the shared DataContext, and bulk
 * operations continue past certain failures before throwing an AggregateException that lists the
 * names that succeeded.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common;
using Aldator.Modules.DataExporter.Client;
using Aldator.Modules.DigitalTwin.RulesEngine.Client;
using Aldator.Modules.MachineLearning;
using Aldator.Modules.MLRetraining.Client;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;
using Aldator.Modules.WebService.ServiceLayer.GridLogging;
using Aldator.Modules.WebService.ServiceLayer.Module;
using Aldator.Modules.WebService.ServiceLayer.ModuleOrConnectionStats;
using Aldator.Modules.WebService.ServiceLayer.SharedData;
using Aldator.Modules.WebService.ServiceLayer.Simulation;
using Aldator.Streaming.DigitalTwin.LoadTwinsFromFile;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Twin
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;
    using Module = Aldator.Modules.WebService.DataLayer.EfClasses.Module;

    /// <summary>
    /// Keeps no per-call state in fields. The deployment and its modules are passed between the
    /// private workers as arguments.
    /// </summary>
    public class TwinService : ITwinService
    {
        /// <summary>
        /// Shared EF context. Changes the workers make to entities (Status,
        /// ModuleConfigurationAsJson, added or removed modules) are saved through it, sometimes
        /// more than once in a single call.
        /// </summary>
        private readonly DataContext _context;
        /// <summary>
        /// Used after a rules-based start to begin module statistics collection for the twin.
        /// </summary>
        private readonly IModuleOrConnectionStatsService _moduleStatisticsService;
        /// <summary>
        /// Receives the retraining settings parsed from each attached ML file during a code-based
        /// start.
        /// </summary>
        private readonly IContinuousMachineLearningSettingsService _retrainingSettingsService;
        private readonly ISharedDataService _sharedDataService;
        private readonly IModuleService _moduleService;
        /// <summary>
        /// May be null. When it is null, the simulation-running guard in the start, delete and
        /// restart paths is skipped.
        /// </summary>
        private readonly ISimulationService _simulationService;
        private readonly ILogger<TwinService> _logger;
        /// <summary>
        /// Writes CSV seeding results to the deployment's grid log, in addition to the regular
        /// logger.
        /// </summary>
        private readonly IGridLogger _gridLogger;

        /// <summary>
        /// Stores the injected services unchanged. simulationService, retrainingSettingsService and
        /// sharedDataService are declared nullable.
        /// </summary>
        public TwinService(DataContext dataContext, IModuleOrConnectionStatsService twinStatisticsService,
                           IModuleService moduleService,
                           ISimulationService? simulationService,
                           IContinuousMachineLearningSettingsService? retrainingSettingsService,
                           ISharedDataService? sharedDataService,
                           IGridLogger gridLogger,
                           ILogger<TwinService> logger)
        {
            _context = dataContext;
            _moduleStatisticsService = twinStatisticsService;
            _simulationService = simulationService;
            _retrainingSettingsService = retrainingSettingsService;
            _logger = logger;
            _gridLogger = gridLogger;
            _sharedDataService = sharedDataService;
            _moduleService = moduleService;
        }

        /// <summary>
        /// Common entry point for starting a twin. firstStart is passed through so that only newly
        /// added or freshly deployed twins have their CSV instances loaded; restarts leave it
        /// false.
        /// </summary>
        private async Task StartTwinAsync(Deployment deployment, Module twin, bool firstStart = false)
        {
            // Connects once before dispatching. Each branch opens its own connection again for its
            // work.
            await GridConnection.ConnectAsync(deployment.AldatorConnectionString);

            // Any runtime other than RulesBased goes down the code-based path.
            if (twin.TargetRuntime == TargetRuntime.RulesBased)
            {
                await StartRuleBasedTwin(deployment, twin, firstStart);
            }
            else
            {
                await StartCodeBasedTwin(deployment, twin, firstStart);
            }
        }

        /// <summary>
        /// Deploys a rules-based model. It loads the model zip into the rules engine cache and
        /// merges any ML algorithm names the zip declares into the stored module config. It then
        /// creates the config object, starts the model, registers its stats and marks the entity
        /// Deployed.
        /// </summary>
        private async Task StartRuleBasedTwin(Deployment deployment, Module twin, bool firstStart)
        {
            // Refuses to deploy while a simulation is running. The add paths catch
            // ApplicationException specifically to reset Status to NotDeployed.
            if (_simulationService is not null)
            {
                if (await _simulationService.GetSimulationStatus(null, ExternalDeploymentKey.EmptyKey, deployment) == SimulationStatus.Running)
                {
                    throw new ApplicationException("Cannot deploy a new model when simulation is active.");
                }
            }

            // The model zip is the first resource file of type Module, and nothing can be deployed
            // without it. ResourceFiles must already be loaded for this lookup to see the file.
            var moduleFile = twin.ResourceFiles.FirstOrDefault(m => m.ResourceFileType == ResourceFileType.Module);

            if (moduleFile == null)
            {
                throw new Exception($"Unable to find the module zip file for module {twin.Name}.");
            }

            var conn = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);
            // Returns the ML algorithm names found in the zip and whether simulation is enabled
            // for the model. simEnabled is passed on when the model is started below.
            var (modelMLAlgos, simEnabled) = await DeploymentManager.AddRulesBasedModelToCacheAsync(moduleFile.FileContents, twin.Name, conn, _logger);

            // Deserializes the entity's stored config so that the algorithm names from the zip can
            // be appended to it.
            var config = CamelCaseJsonSerialization.Deserialize<ModuleConfig>(twin.ModuleConfigurationAsJson)!;

            // If modelMLAlgos is null, the lifted comparison null > 0 evaluates to false. A null
            // list and an empty list therefore both skip this block, and retraining is not
            // started.
            if (modelMLAlgos?.Count > 0)
            {
                config.MachineLearningAlgorithms.AddRange(modelMLAlgos);
                // The merged config is written back to the entity and saved before retraining
                // starts. For example, a stored list of zero names plus a zip declaring two
                // algorithms gives a stored list of two.
                twin.ModuleConfigurationAsJson = CamelCaseJsonSerialization.Serialize(config);
                await _context.SaveChangesAsync();

                MLRetrainingManager.StartAutomaticRetraining(conn, _logger);
            }

            // Receives the config as merged above, so it includes any algorithm names added from
            // the zip.
            await _moduleService.CreateModuleConfigObjectAsync(deployment, twin.Name, config);
            await DeploymentManager.StartRulesEngineModel(conn, twin.Name, simEnabled, _logger);
            var language = "DotNetCore";
            // Stats metadata is registered under the twin name with fixed kind and language
            // values.
            var statsMetadata = new StatsMetadata(twin.Name, "Model", language);
            await StatsMetadata.AddStatsMetadataAsync(conn, statsMetadata);

            // Status is set on the entity but not saved in this method. Callers save it.
            twin.Status = ModuleStatus.Deployed;

            await _moduleStatisticsService.StartServerPMIForModuleStatsAsync(deployment, twin);

            // Only runs on first start. RestartTwinAsync passes false so that existing instances
            // are not loaded again from the CSV file.
            if (firstStart)
            {
                await InitializeInstancesFromCsv(deployment, twin);
            }
        }

        /// <summary>
        /// Deploys a code-based model. It reads the package descriptor from the model zip and
        /// registers any attached ML algorithm files and their retraining settings. It then starts
        /// the module with the package's command-line parameters.
        /// </summary>
        private async Task StartCodeBasedTwin(Deployment deployment, Module twin, bool firstStart)
        {
            if (_simulationService is not null)
            {
                if (await _simulationService.GetSimulationStatus(null, ExternalDeploymentKey.EmptyKey, deployment) == SimulationStatus.Running)
                {
                    throw new ApplicationException("Cannot deploy a new model when simulation is active.");
                }
            }

            ResourceFile? moduleFile = twin.ResourceFiles.FirstOrDefault(m => m.ResourceFileType == ResourceFileType.Module);

            if (moduleFile == null)
            {
                throw new Exception($"Unable to find the module zip file for module {twin.Name}.");
            }

            // The descriptor must load and must contain a module whose name equals the twin's
            // name. Each failure throws an exception with its own message.
            PackageDescriptor? packageDescriptor = _moduleService.ExtractPackageDescriptorFromResourceFile(moduleFile);

            if (packageDescriptor == null)
            {
                throw new Exception($"Unable to load the package description for module {twin.Name}.");
            }

            ModuleDescriptor? moduleDescriptor = packageDescriptor.Modules.FirstOrDefault(m => m.ModuleName == twin.Name);

            if (moduleDescriptor == null)
            {
                throw new Exception($"Unable to find model {twin.Name} in package.");
            }

            // ML resource files are attached at add time when a separate machineLearningFile is
            // supplied. This Where query is deferred and is evaluated again for Count and for the
            // foreach.
            var algos = twin.ResourceFiles.Where(f => f.ResourceFileType == ResourceFileType.MachineLearning);

            // Settings are registered and retraining is started only when at least one ML file is
            // attached.
            if (algos != null && algos.Count() > 0)
            {
                foreach (var algo in algos)
                {
                    // Each file's Parameters JSON holds its retraining settings. A null result,
                    // such as the JSON literal null, skips the settings update, but the algorithm
                    // file is still stored below.
                    var settings = JsonConvert.DeserializeObject<Common.MachineLearningAlgorithmRetrainingSettings>(algo.Parameters);

                    if (settings != null)
                    {
                        await _retrainingSettingsService.AddOrUpdateAsync(deployment, settings);
                    }

                    // A new MemoryStream is created over each algorithm's bytes for the store
                    // call.
                    AnomalyDetectionManager.AddCodeBasedAlgorithmFileAndMetadataToStore(twin.Name, deployment.AldatorConnectionString,
                                                                                             new MemoryStream(algo.FileContents), _logger);
                }

                // Retraining is started once, after every algorithm file has been stored, using a
                // synchronous connection.
                MLRetrainingManager.StartAutomaticRetraining(GridConnection.Connect(deployment.AldatorConnectionString), _logger);
            }

            // The module service starts the model using the descriptor found above and the
            // package's command-line parameters.
            await _moduleService.StartModuleAsync(deployment, twin, moduleDescriptor, packageDescriptor.CmdLineParams);

            if (firstStart)
            {
                await InitializeInstancesFromCsv(deployment, twin);
            }
        }

        /// <summary>
        /// Tears down a twin. It stops the module, clears the model's ML data and settings, and for
        /// rules-based models also removes it from the rules engine definition. It then marks the
        /// entity NotDeployed without saving.
        /// </summary>
        private async Task StopTwin(Deployment deployment, Module twin, bool removeExistingInstances)
        {
            // removeExistingInstances is forwarded to the module service, which decides whether
            // existing instances are removed with the module.
            await _moduleService.StopModuleAsync(deployment, twin, removeExistingInstances);
            await AnomalyDetectionManager.RemoveAllMlDataAndSettingsForModelAsync(twin.Name, deployment.AldatorConnectionString);

            if (twin.TargetRuntime == TargetRuntime.RulesBased)
            {
                await DeploymentManager.RemoveRuleBasedModuleFromDefinitionAsync(twin.Name, await GridConnection.ConnectAsync(deployment.AldatorConnectionString));
            }

            twin.Status = ModuleStatus.NotDeployed;
        }

        /// <summary>
        /// Restarts a twin by stopping its invocation grid, if one exists, and starting it again
        /// without firstStart, so CSV instances are not loaded again. On success Status ends as
        /// Deployed and is saved. On failure it is set to NotDeployed and the exception is
        /// rethrown.
        /// </summary>
        private async Task RestartTwinAsync(Deployment deployment, Module twin)
        {
            // The start paths need ResourceFiles to find the module zip, so a null or empty
            // collection is loaded explicitly from the database.
            if (twin.ResourceFiles == null || twin.ResourceFiles.Count == 0)
            {
                _context.Entry(twin).Collection(t => t.ResourceFiles).Load();
            }

            try
            {
                var conn = GridConnection.Connect(deployment.AldatorConnectionString);

                // Cleanup the existing invocation grid first so that we can restart these tasks from a clean slate.
                var igName = _moduleService.CreateModuleIGName(twin.Name);
                // Checks whether the grid already holds an invocation grid with the name the
                // module service derives for this twin.
                var existingIGs = InvocationGridManager.GetInvocationGrids(conn);

                // A null list or no matching name skips the stop and goes straight to the start.
                if (existingIGs != null && existingIGs.FirstOrDefault(ig => ig.Name == igName) != null)
                {
                    // Stops with removeExistingInstances set to false so that instances survive
                    // the restart.
                    await _moduleService.StopModuleAsync(deployment, twin, false);
                    // A fixed 5000 ms pause separates the stop from the new start.
                    await Task.Delay(5000);
                }

                await StartTwinAsync(deployment, twin);
            }
            catch (Exception)
            {
                twin.Status = ModuleStatus.NotDeployed;
                throw;
            }

            twin.Status = ModuleStatus.Deployed;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Both public add overloads resolve the deployment and delegate to the private worker. The
        /// returned modules are the entities just added.
        /// </summary>
        public Task<IEnumerable<Module>> AddNewTwinModel(string userName, string orgName, string deploymentName, TwinDetails newTwin,
                                                              ResourceFile? modelResourceFile, ResourceFile? initResourceFile, 
                                                              ResourceFile? machineLearningFile,
                                                              string alertProviderName, string persistenceProviderName,
                                                              int backingStorePolicy, int writeBehindInterval)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return AddNewTwinModel(deployment, newTwin, modelResourceFile, initResourceFile, machineLearningFile,
                                   alertProviderName, persistenceProviderName, backingStorePolicy, writeBehindInterval);
        }

        public Task<IEnumerable<Module>> AddNewTwinModel(string userName, ExternalDeploymentKey externalDeploymentKey, TwinDetails newTwin,
                                                              ResourceFile? modelResourceFile, ResourceFile? initResourceFile, 
                                                              ResourceFile? machineLearningFile, string alertProviderName, 
                                                              string persistenceProviderName, int backingStorePolicy,
                                                              int writeBehindInterval)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return AddNewTwinModel(deployment, newTwin, modelResourceFile, initResourceFile, machineLearningFile,
                                   alertProviderName, persistenceProviderName, backingStorePolicy, writeBehindInterval);
        }

        /// <summary>
        /// Validates the request and picks the add path by runtime. A rules-based model must carry
        /// its ML algorithms inside its zip, so a separate machineLearningFile is rejected.
        /// </summary>
        private async Task<IEnumerable<Module>> AddNewTwinModel(Deployment deployment, TwinDetails newTwin,
                                                                     ResourceFile? modelResourceFile, ResourceFile? initResourceFile,
                                                                     ResourceFile? machineLearningFile, string alertProviderName,
                                                                     string persistenceProviderName, int backingStorePolicy,
                                                                     int writeBehindInterval)
        {
            if (newTwin == null)
            {
                throw new ArgumentNullException(nameof(newTwin));
            }

            if (newTwin.TargetRuntime == TargetRuntime.RulesBased)
            {
                if (machineLearningFile != null)
                {
                    throw new ArgumentException("A rules-based model's ML algorithm should be embedded in the model zip file.");
                }

                return await AddNewRulesBasedDigitalTwinAsync(deployment, newTwin, modelResourceFile, initResourceFile, alertProviderName, 
                                                              persistenceProviderName, backingStorePolicy, writeBehindInterval);
            }
            else
            {
                 return await AddNewCodeBasedDigitalTwinAsync(deployment, newTwin, modelResourceFile, initResourceFile, machineLearningFile, 
                                                                    alertProviderName, persistenceProviderName, backingStorePolicy, 
                                                                    writeBehindInterval);
            }
        }

        /// <summary>
        /// Adds exactly one module, named after the request. It rejects a name already used in the
        /// deployment and, when the requested status is Deployed, starts the model before adding
        /// it.
        /// </summary>
        private async Task<IEnumerable<Module>> AddNewRulesBasedDigitalTwinAsync(Deployment deployment, TwinDetails newTwin,
                                                                                       ResourceFile? modelResourceFile, ResourceFile? initResourceFile, 
                                                                                       string alertProviderName, string persistenceProviderName, 
                                                                                       int backingStorePolicy, int writeBehindInterval)
        {

            // SingleOrDefault returns null when no module has this name and throws
            // InvalidOperationException when more than one does.
            if (deployment.Modules.SingleOrDefault(t => t.Name == newTwin.ModelName) is not null)
            {
                throw new System.Data.DuplicateNameException($"A Digital Twin named {newTwin.ModelName} already exists within this deployment.");
            }

            var moduleEntities = new List<Module>();

            // The config starts with no ML algorithm names; the rules-based start path appends any
            // names the zip declares.
            var moduleConfig = new ModuleConfig
            {
                PersistenceProviderName = persistenceProviderName,
                BackingStorePolicy = _moduleService.GetBackingStorePolicy(backingStorePolicy),
                WriteBehindIntervalSecs = writeBehindInterval,
                AlertProviderName = alertProviderName
            };

            // The model zip is the first resource file. The optional CSV instance loader is
            // appended after it.
            var twinEntity = new Module
            {
                Name = newTwin.ModelName,
                Status = newTwin.Status,
                TargetRuntime = newTwin.TargetRuntime,
                ResourceFiles = new List<ResourceFile> { modelResourceFile },
                ModuleConfigurationAsJson = CamelCaseJsonSerialization.Serialize(moduleConfig),
                ModuleType = ModuleType.Model
            };

            if (initResourceFile is not null)
            {
                twinEntity.ResourceFiles.Add(initResourceFile);
            }

            // The start happens before the entity is added to the deployment, so a failed start
            // means this method adds nothing.
            if (twinEntity.Status == ModuleStatus.Deployed)
            {
                try
                {
                    await StartTwinAsync(deployment, twinEntity, firstStart: true);
                }
                catch (ApplicationException)
                {
                    twinEntity.Status = ModuleStatus.NotDeployed;
                    throw;
                }
            }

            // Reached after a successful start, or when no deploy was requested. The entity is
            // then attached to the deployment and saved.
            moduleEntities.Add(twinEntity);
            deployment.Modules.Add(twinEntity);
            await _context.SaveChangesAsync();

            return moduleEntities;
        }

        /// <summary>
        /// Creates one module for each module listed in the package descriptor, so a single upload
        /// can add several twins. For a package listing A and B, two entities named A and B are
        /// returned, with the same config values and the same resource files.
        /// </summary>
        private async Task<IEnumerable<Module>> AddNewCodeBasedDigitalTwinAsync(Deployment deployment, TwinDetails newTwin, 
                                                                                     ResourceFile? modelResourceFile, ResourceFile? initResourceFile, 
                                                                                     ResourceFile? machineLearningFile, string alertProviderName, 
                                                                                     string persistenceProviderName, int backingStorePolicy,
                                                                                     int writeBehindInterval)
        {
            var moduleEntities = new List<Module>();
            // Stays empty unless a machineLearningFile is given. An empty name adds nothing to the
            // config's algorithm list.
            string? algorithmReferenceName = string.Empty;

            if (machineLearningFile is not null)
            {
                // The file's Parameters JSON supplies the algorithm reference name that each new
                // module's config lists.
                var settings = CamelCaseJsonSerialization.Deserialize<MachineLearningAlgorithmRetrainingSettings>(machineLearningFile.Parameters);
                algorithmReferenceName = settings.AlgorithmReferenceName;
            }

            // The descriptor is read once from the model zip, and its module list drives the loop.
            PackageDescriptor? packageDescriptor = _moduleService.ExtractPackageDescriptorFromResourceFile(modelResourceFile);

            foreach (var moduleDescriptor in packageDescriptor.Modules)
            {

                var moduleConfig = new ModuleConfig
                {
                    PersistenceProviderName = persistenceProviderName,
                    BackingStorePolicy = _moduleService.GetBackingStorePolicy(backingStorePolicy),
                    WriteBehindIntervalSecs = writeBehindInterval,
                    AlertProviderName = alertProviderName,
                    MachineLearningAlgorithms = new List<string>()
                };

                if (!string.IsNullOrEmpty(algorithmReferenceName))
                {
                    moduleConfig.MachineLearningAlgorithms.Add(algorithmReferenceName);
                }

                var twinEntity = new Module
                {
                    Name = moduleDescriptor.ModuleName,
                    Status = newTwin.Status,
                    TargetRuntime = newTwin.TargetRuntime,
                    ResourceFiles = new List<ResourceFile> { modelResourceFile },
                    ModuleConfigurationAsJson = CamelCaseJsonSerialization.Serialize(moduleConfig),
                    ModuleType = ModuleType.Model
                };

                if (initResourceFile is not null)
                {
                    twinEntity.ResourceFiles.Add(initResourceFile);
                }

                // Attaching the ML file is what lets the code-based start path find it by type and
                // register its settings and algorithm.
                if (machineLearningFile is not null)
                {
                    twinEntity.ResourceFiles.Add(machineLearningFile);
                }

                // Duplicate names are checked module by module. If a package's second module
                // clashes, the exception comes after the first module has already been added to
                // deployment.Modules in memory.
                if (deployment.Modules.SingleOrDefault(t => t.Name == twinEntity.Name) is not null)
                {
                    throw new System.Data.DuplicateNameException($"A Digital Twin named {twinEntity.Name} already exists within this deployment.");
                }

                // Each requested-Deployed module is started with firstStart set to true, so any
                // CSV loader attached above seeds its instances.
                if (twinEntity.Status == ModuleStatus.Deployed)
                {
                    try
                    {
                        await StartTwinAsync(deployment, twinEntity, firstStart: true);
                    }
                    catch (ApplicationException)
                    {
                        twinEntity.Status = ModuleStatus.NotDeployed;
                        throw;
                    }
                }

                moduleEntities.Add(twinEntity);
                deployment.Modules.Add(twinEntity);
            }
            // Saved once after the loop. This line is reached only when every module in the
            // package passes the duplicate check and any start.
            await _context.SaveChangesAsync();

            return moduleEntities;
        }

        /// <summary>
        /// The public delete overloads resolve the deployment and run the private worker, which
        /// saves on its own; they then save once more.
        /// </summary>
        public async Task DeleteTwin(string userName, string orgName, string deploymentName, string modelName, bool removeExistingInstances)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            await DeleteTwin(deployment, modelName, removeExistingInstances);
            await _context.SaveChangesAsync();
        }

        public async Task DeleteTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName, bool removeExistingInstances)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            await DeleteTwin(deployment, modelName, removeExistingInstances);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Deletes one twin by name. It refuses to run while a simulation is running and stops the
        /// twin only if it is Deployed. It clears the model's ML data whatever its status, then
        /// removes the entity and saves.
        /// </summary>
        private async Task DeleteTwin(Deployment deployment, string modelName, bool removeExistingInstances)
        {
            // Throws KeyNotFoundException when no module matches; the bulk delete catches that
            // type.
            var twinToDelete = deployment.Modules.SingleOrDefault(t => t.Name == modelName);

            if (twinToDelete is null)
            {
                throw new KeyNotFoundException($"Digital Twin '{modelName}' does not exist");
            }

            if (_simulationService is not null)
            {
                if (await _simulationService.GetSimulationStatus(null, ExternalDeploymentKey.EmptyKey, deployment) == SimulationStatus.Running)
                {
                    throw new ApplicationException("Cannot delete a model when simulation is active.");
                }
            }

            // NotDeployed and Error twins skip StopTwin; only their ML data and the entity are
            // removed.
            if (twinToDelete.Status == ModuleStatus.Deployed)
            {
                await StopTwin(deployment, twinToDelete, removeExistingInstances);
            }

            // Remove all twin related machine learning properties
            await AnomalyDetectionManager.RemoveAllMlDataAndSettingsForModelAsync(twinToDelete.Name, deployment.AldatorConnectionString);

            // Marks the entity for deletion in the context, and the save that follows makes it
            // permanent.
            _context.Remove(twinToDelete);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Both overloads are non-async wrappers, so a failure in the deployment lookup is thrown
        /// directly rather than through the returned task.
        /// </summary>
        public Task<IEnumerable<string>> DeleteAllTwins(string userName, string orgName, string deploymentName, bool removeExistingInstances)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return DeleteAllTwins(deployment, removeExistingInstances);
        }

        public Task<IEnumerable<string>> DeleteAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey, bool removeExistingInstances)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return DeleteAllTwins(deployment, removeExistingInstances);
        }

        /// <summary>
        /// Deletes each Model-type module in turn. KeyNotFoundException, InvalidOperationException
        /// and ApplicationException are collected rather than stopping the loop; any other
        /// exception type ends the loop and propagates.
        /// </summary>
        private async Task<IEnumerable<string>> DeleteAllTwins(Deployment deployment, bool removeExistingInstances)
        {
            // Copied into a list so that the loop does not enumerate deployment.Modules while
            // entities are being deleted.
            var twins = deployment.Modules.Where(m => m.ModuleType == ModuleType.Model).ToList();

            // With no models, the result is empty and no save is made.
            if (!twins.Any())
            {
                return Enumerable.Empty<string>();
            }

            var deletedTwinModelNames = new List<string>(); // to track successfully deleted twin models
            var exceptions = new List<Exception>();

            // Iterate through each twin model to attempt deletion
            foreach (var twin in twins)
            {
                try
                {
                    await DeleteTwin(deployment, twin.Name, removeExistingInstances);
                    deletedTwinModelNames.Add(twin.Name); // Track successfully deleted twin model
                }
                catch (KeyNotFoundException ex)
                {
                    _logger.LogInformation(ex, $"Attempted to delete a Digital Twin that does not exist: {twin.Name}");
                    exceptions.Add(ex);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, $"Digital Twin {twin.Name} could not be deleted: {ex.Message}");
                    exceptions.Add(ex);
                }
                catch (ApplicationException ex)
                {
                    _logger.LogError(ex, $"Could not delete {twin.Name} Digital Twin: {ex.Message}");
                    exceptions.Add(ex);
                }
            }

            // Saves once more after all attempts, whether or not any of them failed.
            await _context.SaveChangesAsync();

            // For example, with models A, B and C where B fails, A and C are deleted and the
            // thrown AggregateException holds B's exception and lists A and C under "successes".
            // If a simulation is running, every DeleteTwin call throws ApplicationException, so
            // nothing is deleted and the successes list is empty.
            if (exceptions.Count == 0)
            {
                return deletedTwinModelNames;
            }

            // Wrap Exceptions and Set Data
            var aggregateException = new AggregateException("One or more errors occurred when deleting all twin models.", exceptions)
            {
                Data = { ["successes"] = deletedTwinModelNames }
            };

            throw aggregateException;
        }

        public Task<IEnumerable<string>> RestartAllTwins(string userName, string orgName, string deploymentName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return RestartAllTwins(deployment);
        }

        public Task<IEnumerable<string>> RestartAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return RestartAllTwins(deployment);
        }
        
        /// <summary>
        /// Restarts the Model-type modules whose status is Deployed or Error. The simulation guard
        /// runs once before the loop, so a running simulation throws before any restart is
        /// attempted.
        /// </summary>
        private async Task<IEnumerable<string>> RestartAllTwins(Deployment deployment)
        {
            // A deferred query, evaluated once for Any and again by the foreach, over the same
            // in-memory collection.
            var twins = deployment.Modules.Where(c => c.ModuleType == ModuleType.Model &&
                                                       (c.Status == ModuleStatus.Deployed || c.Status == ModuleStatus.Error));
            
            if (!twins.Any())
            {
                return Enumerable.Empty<string>();
            }

            var restartedTwinModelNames = new List<string>(); // To track successfully restarted twin models
            var exceptions = new List<Exception>();

            if (_simulationService is not null)
            {
                if (await _simulationService.GetSimulationStatus(null, ExternalDeploymentKey.EmptyKey, deployment) == SimulationStatus.Running)
                {
                    throw new ApplicationException("Cannot restart model(s) when simulation is active.");
                }
            }

            // Iterate through each twin model to attempt restart
            foreach (var twin in twins)
            {
                // Failures are collected per twin in the same way as in the bulk delete. A failed
                // restart has already set that twin's Status to NotDeployed.
                try
                {
                    await RestartTwinAsync(deployment, twin);
                    restartedTwinModelNames.Add(twin.Name); // Track successfully restarted twin model
                }
                catch (KeyNotFoundException ex)
                {
                    _logger.LogInformation(ex, $"Attempted to restart a Digital Twin that does not exist: {twin.Name}");
                    exceptions.Add(ex);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, $"Digital Twin {twin.Name} could not be restarted: {ex.Message}");
                    exceptions.Add(ex);
                }
                catch (ApplicationException ex)
                {
                    _logger.LogError(ex, $"Could not restart {twin.Name} Digital Twin: {ex.Message}");
                    exceptions.Add(ex);
                }
            }

            // This save stores the NotDeployed status of twins that failed; RestartTwinAsync has
            // already saved the successful ones.
            await _context.SaveChangesAsync();

            if (exceptions.Count == 0)
            {
                return restartedTwinModelNames;
            }

            // Wrap Exceptions and Set Data
            var aggregateException = new AggregateException("One or more errors occurred when restarting all twin models.", exceptions)
            {
                Data = { ["successes"] = restartedTwinModelNames }
            };

            throw aggregateException;
        }

        /// <summary>
        /// The by-name and by-key overloads differ only in how the deployment is found.
        /// </summary>
        public Task RestartTwin(string userName, string orgName, string deploymentName, string modelName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return RestartTwin(deployment, modelName);
        }

        public Task RestartTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return RestartTwin(deployment, modelName);
        }

        /// <summary>
        /// Restarts one twin. NotDeployed twins are rejected with InvalidOperationException, so
        /// only Deployed and Error twins get through.
        /// </summary>
        private async Task RestartTwin(Deployment deployment, string modelName)
        {
            var twinToRestart = deployment.Modules.SingleOrDefault(t => t.Name == modelName);

            if (twinToRestart is null)
            {
                throw new KeyNotFoundException($"Digital Twin '{modelName}' does not exist");
            }

            if (twinToRestart.Status == ModuleStatus.NotDeployed)
            {
                throw new InvalidOperationException($"{modelName} is not yet deployed within this deployment.");
            }

            if (_simulationService is not null)
            {
                if (await _simulationService.GetSimulationStatus(null, ExternalDeploymentKey.EmptyKey, deployment) == SimulationStatus.Running)
                {
                    throw new ApplicationException("Cannot restart a model when simulation is active.");
                }
            }

            // Failures propagate, so the save below runs only after a successful restart.
            await RestartTwinAsync(deployment, twinToRestart);
            await _context.SaveChangesAsync();
        }

        public void SetTwinStatus(string userName, string orgName, string deploymentName, string modelName, ModuleStatus newStatus)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            SetTwinStatus(deployment, modelName, newStatus);
        }

        public void SetTwinStatus(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName, ModuleStatus newStatus)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            SetTwinStatus(deployment, modelName, newStatus);
        }

        /// <summary>
        /// Changes the stored status and saves synchronously. Nothing is started or stopped on the
        /// grid, so the status can differ from what the grid runs until SynchronizeDatagridAsync
        /// brings them in line.
        /// </summary>
        private void SetTwinStatus(Deployment deployment, string modelName, ModuleStatus newStatus)
        {
            // Matches any module with the name, without filtering by module type.
            var twinToChange = deployment.Modules.SingleOrDefault(t => t.Name == modelName);

            if (twinToChange is null)
            {
                throw new KeyNotFoundException($"Digital Twin '{modelName}' does not exist");
            }

            twinToChange.Status = newStatus;
            _context.SaveChanges();
        }

        /// <summary>
        /// This overload is not an iterator, so the deployment lookup runs as soon as it is called.
        /// The private iterator then defers walking the modules until the result is enumerated.
        /// </summary>
        public IEnumerable<TwinDetails> GetAllTwins(string userName, string orgName, string deploymentName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return GetAllTwins(deployment);
        }

        public IEnumerable<TwinDetails> GetAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return GetAllTwins(deployment);
        }

        /// <summary>
        /// Yields one TwinDetails for each Model-type module, with the alert and persistence
        /// provider names read from the module by ModuleService.GetProvidersFromModule.
        /// </summary>
        private IEnumerable<TwinDetails> GetAllTwins(Deployment deployment)
        {
            foreach (var twin in deployment.Modules.Where(m => m.ModuleType == ModuleType.Model))
            {
                ModuleService.GetProvidersFromModule(twin, out string alertProviderName, out string persistenceProviderName);

                yield return new TwinDetails
                {
                    ModelName = twin.Name,
                    Status = twin.Status,
                    TargetRuntime = twin.TargetRuntime,
                    ModelType = twin.ModuleType,
                    AlertProviderName = alertProviderName,
                    PersistenceProviderName = persistenceProviderName
                };
            }
        }

        public Task<IEnumerable<string>> DeployAllTwins(string userName, string orgName, string deploymentName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return DeployAllTwins(deployment);
        }

        public Task<IEnumerable<string>> DeployAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return DeployAllTwins(deployment);
        }

        /// <summary>
        /// Deploys each NotDeployed model and collects the same three exception types as the other
        /// bulk operations. Error twins are not selected here; the single-twin deploy rejects them
        /// and asks for a restart.
        /// </summary>
        private async Task<IEnumerable<string>> DeployAllTwins(Deployment deployment)
        {
            var twins = deployment.Modules.Where(c => c.ModuleType == ModuleType.Model && c.Status == ModuleStatus.NotDeployed);

            if (!twins.Any())
            {
                return Enumerable.Empty<string>();
            }

            var deployedTwinModelNames = new List<string>(); // To track successfully deployed twin models
            var exceptions = new List<Exception>();

            // Iterate through each twin model to attempt deployment
            foreach (var twin in twins)
            {
                try
                {
                    // DeployTwin saves after each successful start, so twins deployed before a
                    // later failure stay saved.
                    await DeployTwin(deployment, twin.Name);
                    deployedTwinModelNames.Add(twin.Name); // Track successfully deployed twin model
                }
                catch (KeyNotFoundException ex)
                {
                    _logger.LogInformation(ex, $"Attempted to deploy a Digital Twin that does not exist: {twin.Name}");
                    exceptions.Add(ex);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, $"Digital Twin could not be deployed: {ex.Message}");
                    exceptions.Add(ex);
                }
                catch (ApplicationException ex)
                {
                    _logger.LogError($"Could not deploy {twin.Name} Digital Twin: {ex.Message}");
                    exceptions.Add(ex);
                }
            }

            // Saves again after the loop, whatever the outcome of each attempt.
            await _context.SaveChangesAsync();

            // As in the other bulk operations, the AggregateException below carries the names that
            // did deploy under "successes".
            if (exceptions.Count == 0)
            {
                return deployedTwinModelNames;
            }

            // Wrap Exceptions and Set Data
            var aggregateException = new AggregateException("One or more errors occurred when deploying all twin models.", exceptions)
            {
                Data = { ["successes"] = deployedTwinModelNames }
            };

            throw aggregateException;
        }

        public Task DeployTwin(string userName, string orgName, string deploymentName, string modelName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return DeployTwin(deployment, modelName);
        }

        public Task DeployTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return DeployTwin(deployment, modelName);
        }

        /// <summary>
        /// Deploys one twin by name. GetTwinEntity loads its resource files, Deployed and Error
        /// states are rejected, and the start runs with firstStart so that CSV instances are
        /// loaded.
        /// </summary>
        private async Task DeployTwin(Deployment deployment, string modelName)
        {
            var twinEntity = GetTwinEntity(deployment, modelName);

            if (twinEntity.Status == ModuleStatus.Deployed)
            {
                throw new InvalidOperationException($"{modelName} is already deployed within this deployment.");
            }

            if (twinEntity.Status == ModuleStatus.Error)
            {
                throw new InvalidOperationException($"{modelName} is already deployed but in an error condition within this deployment. Please restart the Digital Twin instead.");
            }

            await StartTwinAsync(deployment, twinEntity, firstStart: true);
            await _context.SaveChangesAsync();
        }

        public TwinDetails GetTwin(string userName, string orgName, string deploymentName, string modelName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return GetTwin(deployment, modelName);
        }

        public TwinDetails GetTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return GetTwin(deployment, modelName);
        }

        /// <summary>
        /// The same projection as GetAllTwins, applied to one module. No module-type filter is
        /// applied, so any module name in the deployment matches.
        /// </summary>
        private TwinDetails GetTwin(Deployment deployment, string modelName)
        {
            var twin = deployment.Modules.SingleOrDefault(t => t.Name == modelName);

            if (twin is null)
            {
                throw new KeyNotFoundException($"Digital Twin '{modelName}' does not exist");
            }

            ModuleService.GetProvidersFromModule(twin, out string alertProviderName, out string persistenceProviderName);

            return new TwinDetails
            {
                ModelName = twin.Name,
                Status = twin.Status,
                TargetRuntime = twin.TargetRuntime,
                ModelType = twin.ModuleType,
                AlertProviderName = alertProviderName,
                PersistenceProviderName = persistenceProviderName
            };
        }

        public Module GetTwinEntity(string userName, string orgName, string deploymentName, string modelName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return GetTwinEntity(deployment, modelName);
        }

        /// <summary>
        /// Finds a module by name and loads its ResourceFiles collection from the database. The
        /// start paths need that collection to find the module zip, the ML files and the instance
        /// loader.
        /// </summary>
        private Module GetTwinEntity(Deployment deployment, string modelName)
        {
            var twin = deployment.Modules.SingleOrDefault(t => t.Name == modelName);

            if (twin is null)
            {
                throw new KeyNotFoundException($"Digital Twin '{modelName}' does not exist");
            }

            _context.Entry(twin).Collection(t => t.ResourceFiles).Load();

            return twin;
        }

        /// <summary>
        /// A yield iterator: the deployment lookup below runs only when the result is first
        /// enumerated, so lookup failures appear at that point rather than at the call.
        /// </summary>
        public IEnumerable<TwinDetails> GetTwinModelDetails(string userName, string orgName, string deploymentName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);

            foreach (var twin in deployment.Modules.Where(m => m.ModuleType == ModuleType.Model))
            {
                ModuleService.GetProvidersFromModule(twin, out string alertProviderName, out string persistenceProviderName);

                yield return new TwinDetails
                {
                    ModelName = twin.Name,
                    Status = twin.Status,
                    ModelType = twin.ModuleType,
                    TargetRuntime = twin.TargetRuntime,
                    AlertProviderName = alertProviderName,
                    PersistenceProviderName = persistenceProviderName
                };
            }
        }

        /// <summary>
        /// Resolves the deployment by external key but otherwise matches the name-based overload,
        /// and is also deferred until enumeration.
        /// </summary>
        public IEnumerable<TwinDetails> GetTwinModelDetails(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);

            foreach (var twin in deployment.Modules.Where(m => m.ModuleType == ModuleType.Model))
            {
                ModuleService.GetProvidersFromModule(twin, out string alertProviderName, out string persistenceProviderName);

                yield return new TwinDetails
                {
                    ModelName = twin.Name,
                    Status = twin.Status,
                    ModelType = twin.ModuleType,
                    TargetRuntime = twin.TargetRuntime,
                    AlertProviderName = alertProviderName,
                    PersistenceProviderName = persistenceProviderName
                };
            }
        }

        /// <summary>
        /// Brings each model in the data grid in line with its stored status.
        /// </summary>
        public Task<Module[]> SynchronizeDatagridAsync(string userName, string orgName, string deploymentName)
        {
            var deployment = _moduleService.GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return SynchronizeDatagridAsync(deployment);
        }

        public Task<Module[]> SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            Deployment deployment = _moduleService.GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return SynchronizeDatagridAsync(deployment);
        }

        /// <summary>
        /// Brings the grid in line with each Model-type module's stored status. NotDeployed twins
        /// are stopped, Deployed twins are started when their invocation grid is missing, and Error
        /// twins are restarted. Any other status throws.
        /// </summary>
        public async Task<Module[]> SynchronizeDatagridAsync(Deployment deployment)
        {
            if (deployment is null)
            {
                throw new ArgumentNullException(nameof(deployment));
            }

            // A missing or blank connection string is rejected before any grid call is made.
            if (string.IsNullOrWhiteSpace(deployment.AldatorConnectionString))
            {
                throw new ArgumentException("Deployment's AldaTor connection string has not been configured.");
            }

            var conn = GridConnection.Connect(deployment.AldatorConnectionString);

            foreach (var c in deployment.Modules.Where(m => m.ModuleType == ModuleType.Model))
            {
                switch (c.Status)
                {
                    case ModuleStatus.NotDeployed:
                        // Runs the full teardown with removeExistingInstances set to false, which
                        // also clears the model's ML data and settings.
                        await StopTwin(deployment, c, removeExistingInstances: false);
                        break;

                    case ModuleStatus.Deployed:
                        {
                            // Retrieving the invocation grid object serves as an existence check.
                            // Only ObjectNotFoundException leads to a start; other exceptions
                            // propagate and end the loop.
                            try
                            {
                                var ig = _moduleService.CreateModuleIGName(c.Name).ToInvocationGridId();
                                InvocationGridManager.RetrieveInvocationGridObject(conn, ig);
                            }
                            catch (ObjectNotFoundException)
                            {
                                // Started with firstStart set to true, so CSV instances are loaded
                                // again for a twin whose invocation grid was missing.
                                await StartTwinAsync(deployment, c, firstStart: true);
                            }
                        }
                        break;

                    case ModuleStatus.Error:
                        // A restart ends with the twin Deployed, or sets it to NotDeployed and
                        // rethrows, which ends the loop.
                        await RestartTwinAsync(deployment, c);
                        break;

                    default:
                        throw new ApplicationException($"Unrecognized Digital Twin status: {c.Status}");
                }
                
                // Saves after each module, so work already done for earlier modules is kept if a
                // later one throws.
                await _context.SaveChangesAsync();
            }

            // Returns every module of the deployment, not only the Model-type ones, with the
            // statuses they now have.
            return deployment.Modules.ToArray();
        }

        /// <summary>
        /// Seeds instances from the first InstancesLoader resource file, if there is one; without a
        /// loader it does nothing.
        /// </summary>
        private async Task InitializeInstancesFromCsv(Deployment deployment, Module twin)
        {
            var instanceLoader = twin.ResourceFiles.FirstOrDefault(f => f.ResourceFileType == ResourceFileType.InstancesLoader);

            if (instanceLoader != null)
            {
                MemoryStream stream = new MemoryStream(instanceLoader.FileContents);
                // The initializer works against the deployment's grid connection string for the
                // named twin.
                TwinInitializer twinInitializer = new TwinInitializer(deployment.AldatorConnectionString, twin.Name, _logger);
                int count = 0;
                int failedCount = 0;

                try
                {
                    (count, failedCount) = await twinInitializer.InitializeFromCsvColumnsAsync(stream);

                    // A count of zero or any failures are thrown inside the try so that they reach
                    // the catch below. With count 8 and failedCount 2, the logged text is "Some
                    // instances could not be created: 2 instances failed to be created."
                    if (count == 0)
                    {
                        throw new Exception("No instances were created.");
                    }

                    if (failedCount > 0)
                    {
                        throw new Exception($"{failedCount} instances failed to be created.");
                    }

                    // On full success the message goes to the regular log and to the grid log at
                    // Info severity under the twin's name.
                    var message = $"All {count} instances were created successfully.";
                    _logger.LogInformation(message);
                    await _gridLogger.LogAsync(deployment, UIAlertSeverity.Info, message, twin.Name);
                }
                catch (Exception ex)
                {
                    // Exceptions from loading or from the checks above are logged rather than
                    // rethrown, so a failed seed does not fail the deploy. The grid log entry uses
                    // "system" as its source.
                    var m = $"Some instances could not be created: {ex.Message}";
                    _logger.LogError(m);
                    await _gridLogger.LogAsync(deployment, UIAlertSeverity.Error, m, "system");
                }
            }
        }
    }
}
