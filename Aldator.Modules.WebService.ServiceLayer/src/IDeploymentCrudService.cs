using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer
{
    using DeploymentEntity = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;

    /// <summary>
    /// Interface for crud services.
    /// </summary>
    /// <typeparam name="T">The type of the items stored in a deployment.</typeparam>
    public interface IDeploymentCrudService<T>
    {
        /// <summary>
        /// Adds an item to the specified deployment.
        /// </summary>
        /// <param name="deployment">The Deployment instance to which to add the item.</param>
        /// <param name="item">The item being added.</param>
        /// <returns>bool value indicating whether the introduction of item to the deployment was successful or Not</returns>
        bool Add(DeploymentEntity deployment, T item);

        /// <summary>
        /// Add a item to the deployment
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="orgName">Name of the org.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <param name="item">The item being added.</param>
        /// <returns>bool value indicating whether the introduction of item to the deployment was successful or Not</returns>
        bool Add(string userName, string orgName, string deploymentName, T item);

        /// <summary>
        /// Adds an item to the database
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which to add the item.</param>
        /// <param name="item">The item being added.</param>
        /// <returns>bool value indicating whether the database insertion was successful or Not</returns>
        bool Add(string userName, ExternalDeploymentKey externalDeploymentKey, T item);

        /// <summary>
        /// Adds an item to the specified deployment.
        /// </summary>
        /// <param name="deployment">The deployment.</param>
        /// <param name="item">The item being added.</param>
        /// <returns> a boolean value <see langword="true"/> if the item was added successfully otherwise <see langword="false"/>.</returns>
        Task<bool> AddAsync(DeploymentEntity deployment, T item);

        /// <summary>
        /// Add a item to the deployment
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="orgName">Name of the org.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <param name="item">The item being added.</param>
        /// <returns> a boolean value <see langword="true"/> if the item was added successfully otherwise <see langword="false"/>.</returns>
        Task<bool> AddAsync(string userName, string orgName, string deploymentName, T item);
        /// <summary>
        /// Asynchronously adds an item to the database
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which to add the item.</param>
        /// <param name="item">The item being added.</param>
        /// <returns> a boolean value <see langword="true"/> if the item was added successfully otherwise <see langword="false"/></returns>
        Task<bool> AddAsync(string userName, ExternalDeploymentKey externalDeploymentKey, T item);

        /// <summary>
        /// Add or update an item.
        /// </summary>
        /// <param name="deployment">The deployment instance to which the item will add or update.</param>
        /// <param name="item">The item being added or updated.</param>
        /// <returns> a boolean value <see langword="true"/> if the item was added or updated successfully otherwise <see langword="false"/>.</returns>
        bool AddOrUpdate(DeploymentEntity deployment, T item);

        /// <summary>
        /// Asynchronously adds or updates an item in the database.
        /// Update only executes if an item having the same name is already present.
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which to add or update the item.</param>
        /// <param name="item">The item being added or updated.</param>
        /// <returns> a boolean value <see langword="true"/> if the item was added or updated successfully otherwise <see langword="false"/>.</returns>
        Task<bool> AddOrUpdateAsync(string userName, ExternalDeploymentKey externalDeploymentKey, T item);

        /// <summary>
        /// Add or update an item.
        /// </summary>
        /// <param name="deployment">The deployment instance to which the item will add or update.</param>
        /// <param name="item">The item being added or updated.</param>
        /// <returns> a boolean value <see langword="true"/> if the item was added or updated successfully otherwise <see langword="false"/>.</returns>
        Task<bool> AddOrUpdateAsync(DeploymentEntity deployment, T item);

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="deployment">The deployment instance from which to remove the item.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>a boolean value <see langword="true"/> if the item was removed successfully otherwise <see langword="false"/>.</returns>
        Task<bool> RemoveAsync(DeploymentEntity deployment, string itemName);

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="orgName">Name of the org.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>a boolean value <see langword="true"/> if the item was removed successfully otherwise <see langword="false"/>.</returns>
        Task<bool> RemoveAsync(string userName, string orgName, string deploymentName, string itemName);

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment from which to remove the item.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>a boolean value <see langword="true"/> if the item was removed successfully otherwise <see langword="false"/>.</returns>
        Task<bool> RemoveAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string itemName);

        /// <summary>
        /// Gets an item from the deployment.
        /// </summary>
        /// <param name="deployment">The deployment instance.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>Returns the item that matches the item name</returns>
        Task<T> GetAsync(DeploymentEntity deployment, string itemName);

        /// <summary>
        /// Gets the specified item.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="orgName">Name of the org.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>Returns the item that matches the item name</returns>
        Task<T> GetAsync(string userName, string orgName, string deploymentName, string itemName);

        /// <summary>
        /// Asynchronously gets an item from the database.
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment from which to get the item.</param>
        /// <param name="itemName">Name of the item</param>
        /// <returns>Returns the item that matches the item name</returns>
        Task<T> GetAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string itemName);

        /// <summary>
        /// Gets all items of the specified deployment.
        /// </summary>
        /// <param name="deployment">The deployment instance.</param>
        /// <returns>a list of items</returns>
        Task<IEnumerable<T>> GetAllAsync(DeploymentEntity deployment);

        /// <summary>
        /// Asynchronously gets all items from the database and returns them.
        /// </summary>
        /// <param name="connectionString">Connection string for the deployment.</param>
        /// <returns>a list of items</returns>
        Task<IEnumerable<T>> GetAllAsync(string connectionString);

        /// <summary>
        /// Asynchronously gets all items from the database and returns them.
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="orgName">Name of the org.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <returns>a list of items</returns>
        Task<IEnumerable<T>> GetAllAsync(string userName, string orgName, string deploymentName);

        /// <summary>
        /// Asynchronously gets all items from the database and returns them
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment from which to get the items.</param>
        /// <returns>a list of items</returns>
        Task<IEnumerable<T>> GetAllAsync(string userName, ExternalDeploymentKey externalDeploymentKey);

        /// <summary>
        /// Gets all keys for the deployment
        /// </summary>
        /// <param name="deployment">The deployment instance.</param>
        /// <returns>a list of item names</returns>
        Task<IEnumerable<string>> GetKeysAsync(DeploymentEntity deployment);

        /// <summary>
        /// Gets all keys for the specified deployment.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="orgName">Name of the organization.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <returns>a list of item names</returns>
        Task<IEnumerable<string>> GetKeysAsync(string userName, string orgName, string deploymentName);

        /// <summary>
        /// Get all the keys from the database
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment from which to get the keys.</param>
        /// <returns>a list of item names</returns>
        Task<IEnumerable<string>> GetKeysAsync(string userName, ExternalDeploymentKey externalDeploymentKey);

        /// <summary>
        /// Asynchronously updates an item in the deployment.
        /// </summary>
        /// <param name="deployment">The deployment instance to which the item will be updated.</param>
        /// <param name="item">The new item</param>
        /// <returns> a boolean value <see langword="true"/> if the item was updated successfully otherwise <see langword="false"/></returns>
        Task<bool> UpdateAsync(DeploymentEntity deployment, T item);

        /// <summary>
        /// Updates an item in the deployment.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="orgName">Name of the organization.</param>
        /// <param name="deploymentName">Name of the deployment.</param>
        /// <param name="item">The item being updated.</param>
        /// <returns>a boolean value <see langword="true"/> if the item was updated successfully otherwise <see langword="false"/>.</returns>
        Task<bool> UpdateAsync(string userName, string orgName, string deploymentName, T item);

        /// <summary>
        /// Asynchronously updates an item in the database.
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which the item belongs.</param>
        /// <param name="item">The new item</param>
        /// <returns> a boolean value <see langword="true"/> if the item was updated successfully otherwise <see langword="false"/></returns>
        Task<bool> UpdateAsync(string userName, ExternalDeploymentKey externalDeploymentKey, T item);
    }
}
