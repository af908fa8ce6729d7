/*
 * Declares API key management: create a key with a description, list a user's keys, fetch one,
 * change its description and delete it. Each operation comes in two forms, one naming the
 * organization and deployment as strings and one taking an ExternalDeploymentKey. Individual keys
 * are addressed by an integer apiKeyId, and results are returned as ApiKeyDetails. ValidateApiKey
 * stands apart and takes only the key string.
 */
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Collections.Generic;

namespace Aldator.Modules.WebService.ServiceLayer.ApiKey
{
    public interface IApiKeyService
    {
        /// <summary>
        /// Name-based create; like the key form it returns ApiKeyDetails for the newly generated
        /// key.
        /// </summary>
        ApiKeyDetails AddNewApiKey(string userName, string orgName, string deploymentName, string description);
        /// <summary>
        /// Generates new API key and returns the newly generated API key with its ID and Description
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment for which to add the API Key.</param>
        /// <param name="description">Description of the API key</param>
        /// <returns>Newly added API Key in ApiKeyDetails format</returns>
        ApiKeyDetails AddNewApiKey(string userName, ExternalDeploymentKey externalDeploymentKey, string description);

        /// <summary>
        /// Name-based delete by apiKeyId; it returns void, so nothing in the result reports whether
        /// a key was removed.
        /// </summary>
        void DeleteApiKey(string userName, string orgName, string deploymentName, int apiKeyId);
        /// <summary>
        /// Deletes the provided API key
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment for which to delete the API Key.</param>
        /// <param name="apiKeyId">ID of the API key to be deleted</param>
        void DeleteApiKey(string userName, ExternalDeploymentKey externalDeploymentKey, int apiKeyId);

        /// <summary>
        /// Name-based listing of the keys for the user in the named organization and deployment.
        /// </summary>
        IEnumerable<ApiKeyDetails> GetAllApiKeys(string userName, string orgName, string deploymentName);
        /// <summary>
        /// Gets all API keys that are assigned to an account by account username
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment for which to get the API Keys.</param>
        IEnumerable<ApiKeyDetails> GetAllApiKeys(string userName, ExternalDeploymentKey externalDeploymentKey);

        /// <summary>
        /// Name-based fetch of a single key by its integer apiKeyId.
        /// </summary>
        ApiKeyDetails GetApiKey(string userName, string orgName, string deploymentName, int apiKeyId);
        /// <summary>
        /// Gets API key and its description along with its ID
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment for which to get the API Key.</param>
        /// <param name="apiKeyId">ID of the API key to be returned</param>
        /// <returns> ApiKeyDetails of the chosen key</returns>
        ApiKeyDetails GetApiKey(string userName, ExternalDeploymentKey externalDeploymentKey, int apiKeyId);

        /// <summary>
        /// Takes only the key text, with no user, organization or deployment, and answers with a
        /// bool.
        /// </summary>
        bool ValidateApiKey(string apiKey);

        /// <summary>
        /// Grid connection string of the deployment the key belongs to; throws KeyNotFoundException
        /// for an unknown key.
        /// </summary>
        string GetConnectionString(string apiKey);

        /// <summary>
        /// Name-based description change; the apiKeyId and newDescription parameters match the key
        /// form below.
        /// </summary>
        void UpdateDescription(string userName, string orgName, string deploymentName, int apiKeyId, string newDescription);
        /// <summary>
        /// Updates the description of the provided api key
        /// </summary>
        /// <param name="userName">Name of the account</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment for which to update the Api Key description.</param>
        /// <param name="apiKeyId">ID of the API key to be updated</param>
        /// <param name="newDescription">New description to update the API key's description with</param>
        void UpdateDescription(string userName, ExternalDeploymentKey externalDeploymentKey, int apiKeyId, string newDescription);
    }
}
