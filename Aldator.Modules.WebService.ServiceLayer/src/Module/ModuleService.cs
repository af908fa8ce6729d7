using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Modules.Abstractions;

using EfClasses    = Aldator.Modules.WebService.DataLayer.EfClasses;
using DlDeployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;
using DlModule     = Aldator.Modules.WebService.DataLayer.EfClasses.Module;

namespace Aldator.Modules.WebService.ServiceLayer.Module
{
    /// <summary>
    /// Service for Modules.
    /// </summary>
    public class ModuleService : IModuleService
    {
        private readonly DataContext _context;
        private readonly ModuleOrConnectionStats.IModuleOrConnectionStatsService _moduleStatisticsService;
        private readonly ILogger<ModuleService> _logger;

        /// <summary>
        /// Construct the Module service with the database context to use.
        /// </summary>
        public ModuleService(DataContext dataContext, ModuleOrConnectionStats.IModuleOrConnectionStatsService moduleStatisticsService, ILogger<ModuleService> logger)
        {
            _context = dataContext;
            _moduleStatisticsService = moduleStatisticsService;
            _logger = logger;
        }

        /// <summary>
        /// Retrieve a deployment with module entities for the given deployment name, organization name and user.
        /// If there is no such organization/deployment combination, a KeyNotFoundException will by thrown.
        /// </summary>
        private Aldator.Modules.WebService.DataLayer.EfClasses.Deployment GetDeploymentWithModuleEntities(string userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("userName cannot be blank", nameof(userName)); }
            if (string.IsNullOrEmpty(deploymentName)) { throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName)); }

            // Get the deployment
            var deploymentService = new Deployment.DeploymentService(_context);
            Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment = deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
            _context.Entry(deployment).Collection(d => d.Modules).Load();
            return deployment;
        }
        private Aldator.Modules.WebService.DataLayer.EfClasses.Deployment GetDeploymentWithModuleEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("userName cannot be blank", nameof(userName)); }

            // Get the deployment
            var deploymentService = new Deployment.DeploymentService(_context);
            Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
            _context.Entry(deployment).Collection(d => d.Modules).Load();
            return deployment;
        }

        /// <summary>
        /// Start the Module in the AldaTor grid.
        /// </summary>
        /// <param name="deployment">The deployment within the AldaTor grid to be updated.</param>
        /// <param name="module">The Module instance that has been added to the database.</param>
        /// <param name="moduleDescriptor">The description of the module.</param>
        /// <param name="packageDescriptorCmdLineParams">The command line parameters contained within the packagedescriptor.</param>
        private async Task StartModule(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, DlModule module, ModuleDescriptor moduleDescriptor, string packageDescriptorCmdLineParams)
        {
            if (module.ResourceFiles == null || module.ResourceFiles.Count == 0)
            {
                await _context.Entry(module).Collection(t => t.ResourceFiles).LoadAsync();
            }
            var modelFile = module.ResourceFiles.FirstOrDefault(f => f.ResourceFileType == ResourceFileType.ModelZip);
            if (modelFile == null) {
                throw new ArgumentException("The model needs a resource file.");
            }

            string? pathToZip = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.zip");
            var removeConfigObject = false;
            var removeModuleSchema = false;
            var removePmiObject = false;
            string? errorMsg = string.Empty;
            try
            {
                File.WriteAllBytes(pathToZip, modelFile.FileContents);
                if (moduleDescriptor != null)
                {
                    var conn = GridConnection.Connect(deployment.AldatorConnectionString);
                    var igName = this.CreateModuleIGName(moduleDescriptor.ModuleName);
                    // Create or update config object in the DB if there's any configuration info
                    await CreateModuleConfigObjectAsync(deployment, moduleDescriptor, CamelCaseJsonSerialization.Deserialize<ModuleConfig>(module.ModuleConfigurationAsJson));
                    removeConfigObject = true;
                    string? runtime = moduleDescriptor.Runtime;
                    string? assembliesStr = packageDescriptorCmdLineParams;
                    // Need to fix up classpath for java modules since the executable is launched via java.jar
                    if (string.Compare(moduleDescriptor.Runtime, "java", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        assembliesStr = "-classpath * " + assembliesStr;
                    }
                    InvocationGridManager.DeployZipThroughService(conn, igName, pathToZip, runtime, assembliesStr, null);
                    removeModuleSchema = true;
                    var targetRuntime = (string.Compare(moduleDescriptor.Runtime, "Java", StringComparison.OrdinalIgnoreCase) == 0) ? "Java" : "DotNetCore";
                    var statsMetadata = new StatsMetadata(moduleDescriptor.ModuleName, "Model", targetRuntime);
                    await StatsMetadata.AddStatsMetadataAsync(conn, statsMetadata);

                    GetModulePackage(module).Status = ModuleStatus.Running;

                    await _moduleStatisticsService.StartServerPMIForModuleStatsAsync(deployment, module.Name);
                    removePmiObject = true;
                }
            }
            catch (Exception e)
            {
                errorMsg = "The deployment of the package failed. " + e.Message + ".";
            }
            finally
            {
                if (File.Exists(pathToZip))
                {
                    File.Delete(pathToZip);
                }
            }
            if (!string.IsNullOrEmpty(errorMsg))
            {
                await CleanupModuleInstallation(deployment, module.Name, removeConfigObject, removeModuleSchema, true, removePmiObject);
                throw new ApplicationException(errorMsg);
            }
        }

        /// <summary>
        /// Create the module config object, or update the config object if one already exists.
        /// </summary>
        private async Task CreateModuleConfigObjectAsync(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, ModuleDescriptor moduleEntry, ModuleConfig? moduleConfig)
        {
            var configObject = ModuleConfigs.GetCache(GridConnection.Connect(deployment.AldatorConnectionString));
            
            // Create or update the config object in the deployment
            if (moduleConfig != null)
            {
                var response = await configObject.AddOrUpdateAsync(moduleEntry.ModuleName, moduleConfig);
                if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
                {
                    throw new Exception($"Unable to create or update the module configuration object for module {moduleEntry.ModuleName}.");
                }
            }
            else
            {
                await configObject.RemoveAsync(moduleEntry.ModuleName);
            }
        }

        /// <summary>
        /// Delete the module configuration object.
        /// </summary>
        private async Task DeleteModuleConfigObjectAsync(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, string moduleName)
        {
            var configObject = ModuleConfigs.GetCache(GridConnection.Connect(deployment.AldatorConnectionString));
            var response = await configObject.RemoveAsync(moduleName);
            if (response.Result != ServerResult.Removed && response.Result != ServerResult.NotFound)
            {
                throw new Exception($"Unable to remove the config object for module {moduleName} ({response.Result}).");
            }
        }

        /// <summary>
        /// Extract the AldaTor Package descriptor from the zip file stored as a binary blob in the module's ResourceFile.
        /// </summary>
        /// <param name="modelFile">modules's ResourceFile containing the zip file.</param>
        /// <returns>The Aldator Package descriptor.</returns>
        private PackageDescriptor ExtractPackageDescriptorFromResourceFile(ResourceFile modelFile)
        {
            PackageDescriptor? packageDescriptor = null;
            using (var ms = new MemoryStream(modelFile.FileContents))
            using (var za = new ZipArchive(ms))
            {
                var aldatorPackageFile = za.Entries.FirstOrDefault(e => string.Compare(e.Name, "aldatorpackage.json", StringComparison.InvariantCultureIgnoreCase) == 0);
                if (aldatorPackageFile == null)
                {
                    throw new Exception("The package is invalid: 'aldatorpackage.json' file could not be found.");
                }
                string json;
                using (var s = aldatorPackageFile.Open())
                using (var sr = new StreamReader(s))
                {
                    json = sr.ReadToEnd();
                }
                if (string.IsNullOrEmpty(json))
                {
                    throw new Exception("The package contains an invalid 'aldatorpackage.json' file. It is empty.");
                }
                packageDescriptor = System.Text.Json.JsonSerializer.Deserialize<PackageDescriptor>(json);
            }
            return packageDescriptor;
        }

        /// <summary>
        /// Delete a Module from a deployment.
        /// </summary>
        /// <param name="deployment">The deployment containing the Module to delete.</param>
        /// <param name="module">The Module entity to delete.</param>
        /// <param name="removeExistingInstances">When true, existing instances contained within the model are removed from the grid.</param>
        private async Task DeleteModule(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, Aldator.Modules.WebService.DataLayer.EfClasses.Module module, bool removeExistingInstances)
        {
            try
            {
                await _moduleStatisticsService.StopServerPMIForModuleStatsAsync(deployment, module.Name);
                
                var conn = GridConnection.Connect(deployment.AldatorConnectionString);

                // Delete the associated IGs using the service
                var igName = this.CreateModuleIGName(module.Name);
                InvocationGridManager.StopIG(conn, igName);

                if (removeExistingInstances)
                {
                    // Remove all the instances associated with the module using a Cache object with the same name as the model
                    var builder = new CacheBuilder<string, object>(module.Name, conn);
                    builder.Build().Clear();
                }

                // Remove the stats metadata
                var targetRuntime = (GetModulePackage(module).TargetRuntime == TargetRuntime.Java) ? "Java" : "DotNetCore";
                var statsMetadata = new StatsMetadata(module.Name, "Model", targetRuntime);
                await StatsMetadata.RemoveStatsMetadata(conn, statsMetadata);

                // Removed the extra objects associated with the module.
                await CleanupModuleInstallation(deployment, module.Name, true, true, true, true);

                GetModulePackage(module).Status = ModuleStatus.NotDeployed;
                _context.SaveChanges();
            }
            catch (Exception e)
            {
                throw new ApplicationException("The deletion of the package failed. " + e.Message + ".");
            }
        }

        /// <summary>
        /// Remove all the objects that are created to support the Module execution.
        /// </summary>
        private async Task CleanupModuleInstallation(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment,
            string moduleName, bool removeModuleConfigObject, bool removeSchemaModel, bool removeStatistics, bool removeServerPmiObject)
        {
            // If a config object was created, delete it.
            if (removeModuleConfigObject)
            {
                await DeleteModuleConfigObjectAsync(deployment, moduleName);
            }

            // Remove the schema model
            if (removeSchemaModel)
            {
                var conn = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);
                await RemoveModelSchema(moduleName, conn);
            }

            if (removeStatistics)
            {
                await RemoveModuleStats(deployment, moduleName);
            }
            if (removeServerPmiObject)
            {
                await _moduleStatisticsService.StopServerPMIForModuleStatsAsync(deployment, moduleName);
            }
        }

        /// <summary>
        /// Remove the statistics that are associated with a model within a grid.
        /// The statistics are not automatically removed from the grid when a Module is deleted.
        /// </summary>
        private async Task RemoveModuleStats(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, string moduleName)
        {
            // Remove the module stats objects
            await _moduleStatisticsService.ClearModuleStatsResultsAsync(deployment, moduleName);

            // remove the per-host stat object
            var perHostStatObjectName = "__aldator_module_hoststats_" + moduleName;
            var conn = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);
            var cacheBuilder = new CacheBuilder<string, object>(perHostStatObjectName, conn);
            await cacheBuilder.Build().ClearAsync();
        }

        /// <summary>
        /// Remove the schema associated with the Module from the grid.
        /// </summary>
        public async Task RemoveModelSchema(string moduleName, GridConnection conn)
        {
            var modelSchemaObjectName = Constants.WidgetMetadataNamespace;
            var modelSchemaBuilder = new CacheBuilder<string, Dictionary<string, string>>(modelSchemaObjectName, conn);
            var modelSchemaConfigObject = modelSchemaBuilder.Build();
            await modelSchemaConfigObject.RemoveAsync(moduleName);
        }

        /// <summary>
        /// Restart a previously deployed module within a deployment.
        /// </summary>
        /// <param name="deployment">The deployment containing the Module to delete.</param>
        /// <param name="module">The Module entity to restart.</param>
        private async Task RestartModule(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, DlModule module)
        {
            if (module.ResourceFiles == null || module.ResourceFiles.Count == 0)
            {
                _context.Entry(module).Collection(t => t.ResourceFiles).Load();
            }
            try
            {
                var conn = GridConnection.Connect(deployment.AldatorConnectionString);
                var igName = this.CreateModuleIGName(module.Name);
                var igs = InvocationGridManager.GetInvocationGrids(conn);
                if (igs != null && igs.FirstOrDefault(ig => ig.Name == igName) != null)
                {
                    await DeleteModule(deployment, module, false);
                    await Task.Delay(5000);
                }

                var modelFile = module.ResourceFiles.FirstOrDefault(m => m.ResourceFileType == ResourceFileType.ModelZip);
                if (modelFile == null)
                {
                    throw new Exception("Unable to find the module zip file for module " + module.Name + ".");
                }

                PackageDescriptor packageDescriptor = ExtractPackageDescriptorFromResourceFile(modelFile);
                if (packageDescriptor == null)
                {
                    throw new Exception("Unable to load the package description for module " + module.Name + ".");
                }
                await StartModule(deployment, module, packageDescriptor.Modules.FirstOrDefault(m => m.ModuleName == module.Name), packageDescriptor.CmdLineParams);
            }
            catch (Exception)
            {
                GetModulePackage(module).Status = ModuleStatus.NotDeployed;
                throw;
            }
            GetModulePackage(module).Status = ModuleStatus.Running;
        }

        /// <summary>
        /// Add the newly uploaded contents to the deployment.
        /// </summary>
        /// <param name="userName">The username of the user making the request.</param>
        /// <param name="orgName">The name of the organization the deployment belongs to.</param>
        /// <param name="deploymentName">The name of the deployment the new module will be added to.</param>
        /// <param name="modelResourceFile">The contents of the zip file.</param>
        /// <param name="status">The initial stats of the deployment.</param>
        /// <param name="persistenceProviderName">The name of the connector to use with the module.</param>
        /// <param name="backingStorePolicy">The backing store policy to use with the module.</param>
        /// <param name="writeBehindIntervalSecs">The write behind interval to use if write behind is enabled.</param>
        /// <returns>Returns array of Module entities that were added to the deployment.</returns>
        public Task<IEnumerable<Aldator.Modules.WebService.DataLayer.EfClasses.Module>> AddNewModulePackage(string userName, string orgName, string deploymentName, ResourceFile modelResourceFile, ModuleStatus status, string? persistenceProviderName, int backingStorePolicy, int writeBehindIntervalSecs)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return AddNewModulePackage(deployment, modelResourceFile, status, persistenceProviderName, backingStorePolicy, writeBehindIntervalSecs);
        }
        public Task<IEnumerable<Aldator.Modules.WebService.DataLayer.EfClasses.Module>> AddNewModulePackage(string userName, ExternalDeploymentKey externalDeploymentKey, ResourceFile modelResourceFile, ModuleStatus status, string? persistenceProviderName, int backingStorePolicy, int writeBehindIntervalSecs)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return AddNewModulePackage(deployment, modelResourceFile, status, persistenceProviderName, backingStorePolicy, writeBehindIntervalSecs);
        }
        private async Task<IEnumerable<Aldator.Modules.WebService.DataLayer.EfClasses.Module>> AddNewModulePackage(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, ResourceFile moduleResourceFile, ModuleStatus status, string persistenceProviderName, int backingStorePolicy, int writeBehindIntervalSecs)
        {
            var moduleEntities = new List<Aldator.Modules.WebService.DataLayer.EfClasses.Module>();
            var packageDescriptor = ExtractPackageDescriptorFromResourceFile(moduleResourceFile);
            // The package holds the status and target runtime of the modules it brings.
            var modulePackage = new ModulePackage { DeploymentId = deployment.DeploymentId, Name = moduleResourceFile.Filename, Status = status, ModulePackageFile = moduleResourceFile, Modules = new List<DlModule>() };
            _context.Add(modulePackage);
            foreach (var module in packageDescriptor.Modules)
            {
                var targetRuntime = (EfClasses.TargetRuntime)Enum.Parse(typeof(EfClasses.TargetRuntime), module.Runtime, true);
                var moduleType = (EfClasses.ModuleType)Enum.Parse(typeof(EfClasses.ModuleType), module.ModuleType, true);
                ModuleConfig config = new()
                {
                    PersistenceProviderName = persistenceProviderName,
                    BackingStorePolicy = GetBackingStorePolicy(backingStorePolicy),
                    WriteBehindIntervalSecs = writeBehindIntervalSecs
                };
                var moduleEntity = new Aldator.Modules.WebService.DataLayer.EfClasses.Module
                {
                    Name = module.ModuleName,
                    ResourceFiles = new List<ResourceFile> { moduleResourceFile },
                    ModuleType = moduleType,
                    ModuleConfigurationAsJson = config.Serialize()
                };
                modulePackage.TargetRuntime = targetRuntime;
                modulePackage.Modules.Add(moduleEntity);
                // See if one already exists with this name
                var existingModuleEntity = deployment.Modules.SingleOrDefault(t => t.Name == moduleEntity.Name);
                if (existingModuleEntity != null)
                {
                    throw new DuplicateNameException("A Module named " + moduleEntity.Name + " already exists within this deployment.");
                }
                // If the deployment is active, start the module
                if (modulePackage.Status == ModuleStatus.Running)
                {
                    try
                    {
                        await StartModule(deployment, moduleEntity, module, packageDescriptor.CmdLineParams);
                    }
                    catch (ApplicationException)
                    {
                        modulePackage.Status = ModuleStatus.NotDeployed;
                        throw;
                    }
                }
                // add to the deployment
                deployment.Modules.Add(moduleEntity);
                await _context.SaveChangesAsync();
                moduleEntities.Add(moduleEntity);
            }
            return moduleEntities;
        }

        /// <summary>
        /// Convert the numeric backing store policy flags into a BackingStorePolicy.
        /// </summary>
        private BackingStorePolicy GetBackingStorePolicy(int backingStorePolicy)
        {
            BackingStorePolicy policy = BackingStorePolicy.None;
            if ((backingStorePolicy & 2) == 2)
            {
                policy |= BackingStorePolicy.WriteBehind;
            }
            if ((backingStorePolicy & 1) == 1)
            {
                policy |= BackingStorePolicy.ReadThrough;
            }
            return policy;
        }

        /// <summary>
        /// Deploy a module.
        /// </summary>
        /// <param name="userName">The username of the user making the request.</param>
        /// <param name="orgName">The name of the organization the deployment belongs to.</param>
        /// <param name="deploymentName">The name of the deployment containing the module.</param>
        /// <param name="moduleName">The name of the Module to deploy.</param>
        public Task DeployModule(string userName, string orgName, string deploymentName, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return DeployModule(deployment, moduleName);
        }
        public Task DeployModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return DeployModule(deployment, moduleName);
        }
        private async Task DeployModule(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, string moduleName)
        {
            var module = GetModuleEntity(deployment, moduleName);
            if (GetModulePackage(module).Status == ModuleStatus.Running)
            {
                throw new InvalidOperationException(moduleName + " is already deployed within this deployment.");
            }
            if (GetModulePackage(module).Status == ModuleStatus.Error)
            {
                throw new InvalidOperationException(moduleName + " is already deployed but in an error condition within this deployment. Please restart the Module instead.");
            }

            // Get the PackageDescriptor
            var modelFile = module.ResourceFiles.FirstOrDefault(f => f.ResourceFileType == ResourceFileType.ModelZip);
            if (modelFile == null)
            {
                throw new ArgumentException("The module does not have an associated Module zip file.");
            }

            PackageDescriptor packageDescriptor = ExtractPackageDescriptorFromResourceFile(modelFile);
            if (packageDescriptor == null)
            {
                throw new ArgumentException("Could not extract the package description from the module zip file.");
            }
            var moduleDescriptor = packageDescriptor.Modules.FirstOrDefault(m => m.ModuleName == moduleName);
            if (moduleDescriptor == null)
            {
                throw new ArgumentException("The Aldator Package does not contain a definition for module " + moduleName + ".");
            }

            await StartModule(deployment, module, moduleDescriptor, packageDescriptor.CmdLineParams);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Delete a module.
        /// </summary>
        public async Task DeleteModule(string userName, string orgName, string deploymentName, string moduleName, bool removeExistingInstances)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            await DeleteModule(deployment, moduleName, removeExistingInstances);
            await _context.SaveChangesAsync();
        }
        public async Task DeleteModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName, bool removeExistingInstances)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            await DeleteModule(deployment, moduleName, removeExistingInstances);
            await _context.SaveChangesAsync();
        }
        private async Task DeleteModule(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, string moduleName, bool removeExistingInstances)
        {
            var moduleToDelete = deployment.Modules.SingleOrDefault(t => t.Name == moduleName);
            if (moduleToDelete == null)
            {
                throw new KeyNotFoundException("Module '" + moduleName + "' does not exist");
            }
            if (GetModulePackage(moduleToDelete).Status == ModuleStatus.Running)
            {
                await DeleteModule(deployment, moduleToDelete, removeExistingInstances);
            }
            // Physically remove the module from the database
            _context.Remove(moduleToDelete);
        }

        /// <summary>
        /// Delete all Modules that are in this deployment.
        /// </summary>
        /// <param name="userName">The username of the user making the request.</param>
        /// <param name="orgName">The name of the organization the deployment belongs to.</param>
        /// <param name="deploymentName">The name of the deployment the new module will be added to.</param>
        /// <param name="removeExistingInstances">When true, existing instances are removed from the grid.</param>
        public Task<IEnumerable<string>> DeleteAllModules(string userName, string orgName, string deploymentName, bool removeExistingInstances)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return DeleteAllModules(deployment, removeExistingInstances);
        }
        public Task<IEnumerable<string>> DeleteAllModules(string userName, ExternalDeploymentKey externalDeploymentKey, bool removeExistingInstances)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return DeleteAllModules(deployment, removeExistingInstances);
        }
        private async Task<IEnumerable<string>> DeleteAllModules(DlDeployment deployment, bool removeExistingInstances)
        {
            var modulesToDelete = deployment.Modules.ToList();
            if (!modulesToDelete.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> deletedModuleNames = new();
            List<Exception> exceptions = new();
            foreach (var moduleToDelete in modulesToDelete)
            {
                try
                {
                    await DeleteModule(deployment, moduleToDelete.Name, removeExistingInstances);
                    deletedModuleNames.Add(moduleToDelete.Name);
                }
                catch (KeyNotFoundException ex)
                {
                    _logger.LogInformation(ex, "Attempted to delete a Module that does not exist: " + moduleToDelete.Name);
                    exceptions.Add(ex);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, "Module " + moduleToDelete.Name + " could not be deleted: " + ex.Message);
                    exceptions.Add(ex);
                }
                catch (ApplicationException ex)
                {
                    _logger.LogError(ex, "Could not delete " + moduleToDelete.Name + " Module: " + ex.Message);
                    exceptions.Add(ex);
                }
            }
            await _context.SaveChangesAsync();
            if (exceptions.Count != 0)
            {
                var exception = new AggregateException("One or more errors occurred when deleting all modules.", exceptions);
                exception.Data["successes"] = deletedModuleNames;
                throw exception;
            }
            return deletedModuleNames;
        }

        /// <summary>
        /// Restart all modules that are in this deployment.
        /// </summary>
        public Task<IEnumerable<string>> RestartAllModules(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return RestartAllModules(deployment);
        }
        public Task<IEnumerable<string>> RestartAllModules(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return RestartAllModules(deployment);
        }
        private async Task<IEnumerable<string>> RestartAllModules(DlDeployment deployment)
        {
            var modulesToRestart = deployment.Modules.Where(c => GetModulePackage(c).Status == ModuleStatus.Running || GetModulePackage(c).Status == ModuleStatus.Error);
            if (!modulesToRestart.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> restartedModuleNames = new();
            List<Exception> exceptions = new();
            foreach (var moduleToRestart in modulesToRestart)
            {
                try
                {
                    await RestartModule(deployment, moduleToRestart);
                    restartedModuleNames.Add(moduleToRestart.Name);
                }
                catch (KeyNotFoundException ex)
                {
                    _logger.LogInformation(ex, "Attempted to restart a Module that does not exist: " + moduleToRestart.Name);
                    exceptions.Add(ex);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, "Module " + moduleToRestart.Name + " could not be restarted: " + ex.Message);
                    exceptions.Add(ex);
                }
                catch (ApplicationException ex)
                {
                    _logger.LogError(ex, "Could not restart " + moduleToRestart.Name + " Module: " + ex.Message);
                    exceptions.Add(ex);
                }
            }
            await _context.SaveChangesAsync();
            if (exceptions.Count != 0)
            {
                var exception = new AggregateException("One or more errors occurred when restarting all modules.", exceptions);
                exception.Data["successes"] = restartedModuleNames;
                throw exception;
            }
            return restartedModuleNames;
        }
        public Task RestartModule(string userName, string orgName, string deploymentName, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return RestartModule(deployment, moduleName);
        }
        public Task RestartModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return RestartModule(deployment, moduleName);
        }
        private async Task RestartModule(DlDeployment deployment, string moduleName)
        {
            var moduleToRestart = deployment.Modules.SingleOrDefault(t => t.Name == moduleName);
            if (moduleToRestart == null)
            {
                throw new KeyNotFoundException("Module '" + moduleName + "' does not exist");
            }
            if (GetModulePackage(moduleToRestart).Status == ModuleStatus.NotDeployed)
            {
                throw new InvalidOperationException(moduleName + " is not yet deployed within this deployment.");
            }
            await RestartModule(deployment, moduleToRestart);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Set the module status.
        /// </summary>
        public void SetModuleStatus(string userName, string orgName, string deploymentName, string moduleName, ModuleStatus newStatus)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            SetModuleStatus(deployment, moduleName, newStatus);
        }
        public void SetModuleStatus(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName, ModuleStatus newStatus)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            SetModuleStatus(deployment, moduleName, newStatus);
        }
        private void SetModuleStatus(DlDeployment deployment, string moduleName, ModuleStatus newStatus)
        {
            var module = deployment.Modules.SingleOrDefault(t => t.Name == moduleName);
            if (module == null)
            {
                throw new KeyNotFoundException("Module '" + moduleName + "' does not exist");
            }

            GetModulePackage(module).Status = newStatus;
            _context.SaveChanges();
        }

        /// <summary>
        /// Gets a list of the modules in a deployment.
        /// </summary>
        /// <param name="userName">The name of the user that is making the request.</param>
        /// <param name="orgName">The name of the organization the deployment belongs to.</param>
        /// <param name="deploymentName">The name of the deployment to list the modules from.</param>
        /// <returns></returns>
        public IEnumerable<ModuleDetails> GetAllModules(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return GetAllModules(deployment);
        }
        public IEnumerable<ModuleDetails> GetAllModules(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return GetAllModules(deployment);
        }
        private IEnumerable<ModuleDetails> GetAllModules(DlDeployment deployment)
        {
            foreach (var module in deployment.Modules)
            {
                yield return new ModuleDetails
                {
                    ModuleName = module.Name,
                    Status = GetModulePackage(module).Status,
                    TargetRuntime = GetModulePackage(module).TargetRuntime,
                    ModuleType = module.ModuleType,
                };
            }
        }

        /// <summary>
        /// Deploy all modules that are in this deployment.
        /// </summary>
        public Task<IEnumerable<string>> DeployAllModules(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return this.DeployAllModules(deployment);
        }
        public Task<IEnumerable<string>> DeployAllModules(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return this.DeployAllModules(deployment);
        }
        private async Task<IEnumerable<string>> DeployAllModules(DlDeployment deployment)
        {
            var modulesToDeploy = deployment.Modules.Where(c => GetModulePackage(c).Status == ModuleStatus.NotDeployed);
            if (!modulesToDeploy.Any())
            {
                return Enumerable.Empty<string>();
            }

            List<string> deployedModuleNames = new();
            List<Exception> exceptions = new();
            foreach (var module in modulesToDeploy)
            {
                try
                {
                    await DeployModule(deployment, module.Name);
                    deployedModuleNames.Add(module.Name);
                }
                catch (KeyNotFoundException ex)
                {
                    _logger.LogInformation(ex, "Attempted to deploy a Module that does not exist: " + module.Name);
                    exceptions.Add(ex);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, "Module could not be deployed: " + ex.Message);
                    exceptions.Add(ex);
                }
                catch (ApplicationException ex)
                {
                    _logger.LogError("Could not deploy " + module.Name + " Module: " + ex.Message);
                    exceptions.Add(ex);
                }
            }
            await _context.SaveChangesAsync();

            if (exceptions.Count != 0)
            {
                var exception = new AggregateException("One or more errors occurred when deploying all modules.", exceptions);
                exception.Data["successes"] = deployedModuleNames;
                throw exception;
            }
            return deployedModuleNames;
        }

        /// <summary>
        /// Gets the module from the deployment
        /// </summary>
        public ModuleDetails GetModule(string userName, string orgName, string deploymentName, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return GetModule(deployment, moduleName);
        }
        public ModuleDetails GetModule(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return GetModule(deployment, moduleName);
        }
        private ModuleDetails GetModule(DlDeployment deployment, string moduleName)
        {
            var module = deployment.Modules.SingleOrDefault(t => t.Name == moduleName);
            if (module == null)
            {
                throw new KeyNotFoundException("Module '" + moduleName + "' does not exist");
            }
            return new ModuleDetails
            {
                ModuleName = module.Name,
                Status = GetModulePackage(module).Status,
                TargetRuntime = GetModulePackage(module).TargetRuntime,
                ModuleType = module.ModuleType,
            };
        }

        /// <summary>
        /// Gets the module entity from the deployment.
        /// </summary>
        /// <param name="userName">The username of the user making the request.</param>
        /// <param name="orgName">The name of the organization the deployment belongs to.</param>
        /// <param name="deploymentName">The name of the deployment to add the Module to.</param>
        /// <param name="moduleName">The name of the Module to get.</param>
        /// <returns></returns>
        public DlModule GetModuleEntity(string userName, string orgName, string deploymentName, string moduleName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return GetModuleEntity(deployment, moduleName);
        }
        private DlModule GetModuleEntity(DlDeployment deployment, string moduleName)
        {
            var module = deployment.Modules.SingleOrDefault(t => t.Name == moduleName);
            if (module == null)
            {
                throw new KeyNotFoundException("Module '" + moduleName + "' does not exist");
            }
            // Load the resource files
            _context.Entry(module).Collection(t => t.ResourceFiles).Load();
            return module;
        }

        /// <summary>
        /// Retrieves the list of modules for a deployment from the service layer.  
        /// This will include an enumeration of all the resources.
        /// </summary>
        /// <param name="userName">The name of the user that is making the request.</param>
        /// <param name="orgName">The name of the organization the deployment belongs to.</param>
        /// <param name="deploymentName">The name of the deployment containing the model.</param>
        /// <returns>Te list of module structures with a list of the resources in the deployment.</returns>
        public IEnumerable<ModuleDetails> GetModuleDetails(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            foreach (var module in deployment.Modules)
            {
                yield return new ModuleDetails
                {
                    ModuleName = module.Name,
                    Status = GetModulePackage(module).Status,
                    ModuleType = module.ModuleType,
                    TargetRuntime = GetModulePackage(module).TargetRuntime,
                };
            }
        }
        public IEnumerable<ModuleDetails> GetModuleDetails(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            foreach (var module in deployment.Modules)
            {
                yield return new ModuleDetails
                {
                    ModuleName = module.Name,
                    Status = GetModulePackage(module).Status,
                    ModuleType = module.ModuleType,
                    TargetRuntime = GetModulePackage(module).TargetRuntime,
                };
            }
        }

        /// <summary>
        /// Ensures that the state of the modules in the deployment match what's expected, and remediates the deployment.
        /// If a module's state is marked as not deployed, it is removed from the grid.
        /// If a module's state is marked as running, its invocation grid is checked in the grid;
        /// if it is not found, the module is started again.
        /// If a module's state is marked as error, it is restarted.
        /// </summary>
        public Task<DataLayer.EfClasses.Module[]> SynchronizeDatagridAsync(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, orgName, deploymentName);
            return SynchronizeDatagridAsync(deployment);
        }
        public Task<DataLayer.EfClasses.Module[]> SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithModuleEntities(userName, externalDeploymentKey);
            return SynchronizeDatagridAsync(deployment);
        }
        public async Task<DataLayer.EfClasses.Module[]> SynchronizeDatagridAsync(DlDeployment deployment)
        {
            if (deployment == null) { throw new ArgumentNullException("deployment"); }
            if (string.IsNullOrWhiteSpace(deployment.AldatorConnectionString))
            {
                throw new ArgumentException("Deployment's AldaTor connection string has not been configured.");
            }

            var conn = GridConnection.Connect(deployment.AldatorConnectionString);

            foreach (var module in deployment.Modules)
            {
                switch (GetModulePackage(module).Status)
                {
                    case ModuleStatus.NotDeployed:
                        await DeleteModule(deployment, module, false);
                        break;
                    case ModuleStatus.Running:
                        try
                        {
                            var igId = this.CreateModuleIGName(module.Name).ToInvocationGridId();
                            var ig = InvocationGridManager.RetrieveInvocationGridObject(conn, igId);
                        }
                        catch (ObjectNotFoundException)
                        {
                            // need to restart the model
                            var modelFile = module.ResourceFiles.FirstOrDefault(m => m.ResourceFileType == ResourceFileType.ModelZip);
                            if (modelFile == null)
                            {
                                throw new Exception("Unable to find the module zip file for module " + module.Name + ".");
                            }

                            PackageDescriptor packageDescriptor = ExtractPackageDescriptorFromResourceFile(modelFile);
                            if (packageDescriptor == null)
                            {
                                throw new Exception("Unable to load the package description for module " + module.Name + ".");
                            }
                            await StartModule(deployment, module, packageDescriptor.Modules.FirstOrDefault(m => m.ModuleName == module.Name), packageDescriptor.CmdLineParams);
                        }
                        break;
                    case ModuleStatus.Error:
                        await RestartModule(deployment, module);
                        break;
                    default:
                        throw new ApplicationException($"Unrecognized Module status: {GetModulePackage(module).Status}");
                }
                await _context.SaveChangesAsync(); // commit updated module status
            }

            return deployment.Modules.ToArray();
        }

        /// <summary>
        /// The package a module came in, which holds the module's status and target runtime.
        /// </summary>
        private ModulePackage GetModulePackage(DlModule module)
        {
            return _context.Set<ModulePackage>().Local.FirstOrDefault(p => p.Modules != null && p.Modules.Contains(module))
                ?? _context.Set<ModulePackage>().Include(p => p.Modules).Single(p => p.Modules.Any(m => m.ModuleId == module.ModuleId));
        }

        /// <summary>
        /// Creates the name of the invocation grid given a model name. The invocation grid name has
        /// a format of: __{dataModelName}_IG, where the dataModelName is replaced by the name of the
        /// actual model. The resulting name must be kept in
        /// sync with the host for deployment and control purposes.
        /// </summary>
        private string CreateModuleIGName(string moduleName)
        {
            return "__" + moduleName + "_IG";
        }
    }
}
