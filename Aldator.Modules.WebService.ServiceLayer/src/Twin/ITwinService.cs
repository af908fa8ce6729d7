/*
 * Declares the lifecycle of digital twin models in a deployment. A model is added with its
 * resource files and provider settings, then deployed, restarted or deleted, singly or all at
 * once. The contract also covers reading twin details, setting a status and synchronizing the
 * datagrid. Every operation comes as a pair, one overload locating the deployment by organization
 * and deployment names and one by an ExternalDeploymentKey. Synchronization adds a third overload
 * that takes the Deployment entity.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Twin
{
    using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;
    using Module = Aldator.Modules.WebService.DataLayer.EfClasses.Module;

    public interface ITwinService
    {
        /// <summary>
        /// Besides the twin details, this takes model, init and machine-learning resource files and
        /// alert and persistence provider names. It also takes two integers, a backing-store policy
        /// and a write-behind interval, whose units and allowed values the signature leaves open.
        /// </summary>
        Task<IEnumerable<Module>> AddNewTwinModel(string userName, string orgName, string deploymentName, TwinDetails newTwin, ResourceFile modelResourceFile, ResourceFile initResourceFile,
            ResourceFile machineLearningFile, string alertProviderName, string persistenceProviderName, int backingStorePolicy, int writeBehindInterval);

        Task<IEnumerable<Module>> AddNewTwinModel(string userName, ExternalDeploymentKey externalDeploymentKey, TwinDetails newTwin, ResourceFile modelResourceFile, ResourceFile initResourceFile,
            ResourceFile machineLearningFile, string alertProviderName, string persistenceProviderName, int backingStorePolicy, int writeBehindInterval);

        /// <summary>
        /// The single-twin delete returns nothing, while DeleteAllTwins returns a sequence of
        /// strings.
        /// </summary>
        Task DeleteTwin(string userName, string orgName, string deploymentName, string modelName, bool removeExistingInstances);

        Task DeleteTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName,
            bool removeExistingInstances);

        Task<IEnumerable<string>> DeleteAllTwins(string userName, string orgName, string deploymentName, bool removeExistingInstances);

        Task<IEnumerable<string>> DeleteAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey,
            bool removeExistingInstances);

        /// <summary>
        /// The bulk deploy, like the bulk delete and restart, returns a sequence of strings.
        /// </summary>
        Task<IEnumerable<string>> DeployAllTwins(string userName, string orgName, string deploymentName);

        Task<IEnumerable<string>> DeployAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey);

        Task DeployTwin(string userName, string orgName, string deploymentName, string modelName);

        Task DeployTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName);

        /// <summary>
        /// The read members are synchronous, unlike the add, deploy, restart, delete and
        /// synchronize members, so callers get results without awaiting.
        /// </summary>
        IEnumerable<TwinDetails> GetAllTwins(string userName, string orgName, string deploymentName);

        IEnumerable<TwinDetails> GetAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey);

        TwinDetails GetTwin(string userName, string orgName, string deploymentName, string modelName);

        TwinDetails GetTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName);

        /// <summary>
        /// This has the same signature and result type as GetAllTwins. The signature alone does not
        /// show how the two differ.
        /// </summary>
        IEnumerable<TwinDetails> GetTwinModelDetails(string userName, string orgName, string deploymentName);

        IEnumerable<TwinDetails> GetTwinModelDetails(string userName, ExternalDeploymentKey externalDeploymentKey);

        Task<IEnumerable<string>> RestartAllTwins(string userName, string orgName, string deploymentName);

        Task<IEnumerable<string>> RestartAllTwins(string userName, ExternalDeploymentKey externalDeploymentKey);

        Task RestartTwin(string userName, string orgName, string deploymentName, string modelName);

        Task RestartTwin(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName);

        /// <summary>
        /// Setting a status is synchronous and returns nothing. It takes a ModuleStatus for the
        /// named model.
        /// </summary>
        void SetTwinStatus(string userName, string orgName, string deploymentName, string modelName, ModuleStatus newStatus);

        void SetTwinStatus(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName, ModuleStatus newStatus);

        /// <summary>
        /// Synchronization returns arrays of data-layer Module entities. The same is true of
        /// AddNewTwinModel, which returns a sequence of them.
        /// </summary>
        Task<Module[]> SynchronizeDatagridAsync(string userName, string orgName, string deploymentName);
        Task<Module[]> SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey);
        /// <summary>
        /// This overload takes the Deployment entity itself instead of names or a key.
        /// </summary>
        Task<Module[]> SynchronizeDatagridAsync(Deployment deployment);
    }
}
