/*
 * Every public operation comes in two forms: one finds the deployment by user, organisation and
 * deployment name, the other by user and external deployment key. Both forms load that
 * deployment's key collection and pass the entity to a shared private overload. Lookups by id
 * search only that loaded collection, so an id that belongs to another deployment is reported as
 * not found. Writes go to the database first and are then mirrored to the process-wide cache,
 * which is created on first use. Validation reads only the cache and never queries the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.ApiKey
{

    public class ApiKeyService : IApiKeyService
    {
        /// <summary>
        /// Each random byte becomes two hex characters, so 20 bytes give 40 characters; changing
        /// one constant without the other breaks that match.
        /// </summary>
        public const int KEY_STRING_LENGTH = 40; // Must correspond to the KEY_LENGTH

        private readonly DataContext _context;
        private const int KEY_LENGTH = 20;
        private static readonly int _coherencyIntervalInSeconds = 60;
        private static readonly string _apiKeysCacheNamespace = "__aldator_api_keys";
        /// <summary>
        /// Shared by all instances. With PublicationOnly, several threads may run the factory at
        /// once, and the first value published is kept. A factory exception is not cached, so a
        /// failed connection is tried again on the next access.
        /// </summary>
        private static Lazy<Cache<string, string>> _apiKeysCache = new Lazy<Cache<string, string>>(() =>
        {
            return new CacheBuilder<string, string>(_apiKeysCacheNamespace, GridConnection.Connect("bootstrapgateways=~;ignoreKeyAppId=true")).
                SetCoherencyInterval(TimeSpan.FromSeconds(_coherencyIntervalInSeconds)).
                Build();
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Draws KEY_LENGTH bytes from the cryptographic generator and writes each one as two
        /// uppercase hex digits using the invariant culture; for example, bytes 0x0A and 0xFF give
        /// "0AFF".
        /// </summary>
        private static string GenerateKeyValue()
        {
            byte[] randomBytes = RandomNumberGenerator.GetBytes(KEY_LENGTH);
            var hex = new StringBuilder(KEY_STRING_LENGTH);
            for (int i = 0; i < randomBytes.Length; ++i)
            {
                hex.Append(randomBytes[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
            return hex.ToString();
        }

        /// <summary>
        /// orgName is not checked here and goes to the deployment lookup as given. The explicit
        /// Load fills ApiKeys so the private overloads can search and change keys in memory.
        /// </summary>
        private DataLayer.EfClasses.Deployment GetDeploymentWithApiKeyEntities(string userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("userName cannot be blank", nameof(userName)); }
            if (string.IsNullOrEmpty(deploymentName)) { throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName)); }

            var deploymentService = new DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
            _context.Entry(deployment).Collection(d => d.ApiKeys).Load();
            return deployment;
        }

        private DataLayer.EfClasses.Deployment GetDeploymentWithApiKeyEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName)) { throw new ArgumentException("userName cannot be blank", nameof(userName)); }

            var deploymentService = new DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
            _context.Entry(deployment).Collection(d => d.ApiKeys).Load();
            return deployment;
        }

        public ApiKeyService(DataContext dataContext)
        {
            _context = dataContext;
        }

        public ApiKeyDetails AddNewApiKey(string userName, string orgName, string deploymentName, string description)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, orgName, deploymentName);
            return AddNewApiKey(deployment, description);
        }

        public ApiKeyDetails AddNewApiKey(string userName, ExternalDeploymentKey externalDeploymentKey, string description)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, externalDeploymentKey);
            return AddNewApiKey(deployment, description);
        }

        /// <summary>
        /// Adding to the navigation collection lets the context attach the key to this deployment.
        /// ApiKeyId is read only after SaveChanges, once the database has assigned it.
        /// </summary>
        private ApiKeyDetails AddNewApiKey(DataLayer.EfClasses.Deployment deployment, string description)
        {
            var apiKeys = deployment.ApiKeys;

            var newApiKey = new DataLayer.EfClasses.ApiKey
            {
                KeyValue = GenerateKeyValue(),
                Description = description
            };
            apiKeys.Add(newApiKey);
            _context.SaveChanges();

            // A null or empty description is cached as an empty string. Any cache result other
            // than Added or Updated raises an exception.
            var upsertResult = _apiKeysCache.Value.AddOrUpdate(newApiKey.KeyValue, string.IsNullOrEmpty(newApiKey.Description) ? "" : newApiKey.Description);
            if (upsertResult.Result != ServerResult.Added && upsertResult.Result != ServerResult.Updated)
            {
                throw new Exception("Unable to add the API key to the store.");
            }

            return new ApiKeyDetails()
            {
                Id = newApiKey.ApiKeyId,
                Key = newApiKey.KeyValue,
                Description = newApiKey.Description
            };
        }

        public void DeleteApiKey(string userName, string orgName, string deploymentName, int apiKeyId)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, orgName, deploymentName);
            DeleteApiKey(deployment, apiKeyId);
        }

        public void DeleteApiKey(string userName, ExternalDeploymentKey externalDeploymentKey, int apiKeyId)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, externalDeploymentKey);
            DeleteApiKey(deployment, apiKeyId);
        }


        /// <summary>
        /// Throws KeyNotFoundException when the id is not among this deployment's keys. After the
        /// database delete, the cache entry is removed by key value, so ValidateApiKey no longer
        /// accepts the key.
        /// </summary>
        private void DeleteApiKey(DataLayer.EfClasses.Deployment deployment, int apiKeyId)
        {
            var apiKey = deployment.ApiKeys.SingleOrDefault(k => k.ApiKeyId == apiKeyId);
            if (apiKey == null) { throw new KeyNotFoundException("API key does not exist"); }

            _context.Remove(apiKey);
            _context.SaveChanges();

            _apiKeysCache.Value.Remove(apiKey.KeyValue);
        }

        public ApiKeyDetails GetApiKey(string userName, string orgName, string deploymentName, int apiKeyId)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, orgName, deploymentName);
            return GetApiKey(deployment, apiKeyId);
        }

        public ApiKeyDetails GetApiKey(string userName, ExternalDeploymentKey externalDeploymentKey, int apiKeyId)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, externalDeploymentKey);
            return GetApiKey(deployment, apiKeyId);
        }

        /// <summary>
        /// Returns the full key value along with its id and description; throws
        /// KeyNotFoundException when the id is not among this deployment's keys.
        /// </summary>
        private ApiKeyDetails GetApiKey(DataLayer.EfClasses.Deployment deployment, int apiKeyId)
        {
            var apiKey = deployment.ApiKeys.SingleOrDefault(k => k.ApiKeyId == apiKeyId);
            if (apiKey == null) { throw new KeyNotFoundException("API key does not exist"); }

            return new ApiKeyDetails()
            {
                Id = apiKey.ApiKeyId,
                Description = apiKey.Description,
                Key = apiKey.KeyValue,
            };
        }

        public IEnumerable<ApiKeyDetails> GetAllApiKeys(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, orgName, deploymentName);
            return GetAllApiKeys(deployment);
        }

        public IEnumerable<ApiKeyDetails> GetAllApiKeys(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, externalDeploymentKey);
            return GetAllApiKeys(deployment);
        }

        /// <summary>
        /// Public and takes the entity directly, so it does no lookup by user or deployment name.
        /// As an iterator, it runs only when enumerated and reads ApiKeys at that time, yielding
        /// the full key values.
        /// </summary>
        public IEnumerable<ApiKeyDetails> GetAllApiKeys(DataLayer.EfClasses.Deployment deployment)
        {
            var apiKeys = deployment.ApiKeys;
            foreach (var key in apiKeys)
            {
                yield return new ApiKeyDetails()
                {
                    Id = key.ApiKeyId,
                    Description = key.Description,
                    Key = key.KeyValue
                };
            }
        }

        /// <summary>
        /// Null or empty input returns false without touching the cache. Otherwise, a key is valid
        /// exactly when the cache read reports Retrieved, whatever description is stored with it.
        /// </summary>
        public bool ValidateApiKey(string apiKey)
        {
            if (String.IsNullOrEmpty(apiKey))
            {
                return false;
            }

            return _apiKeysCache.Value.Read(apiKey).Result == ServerResult.Retrieved;
        }

        public string GetConnectionString(string apiKey)
        {
            var key = _context.ApiKeys.Include(k => k.Deployment).SingleOrDefault(k => k.KeyValue == apiKey);
            if (key == null) { throw new KeyNotFoundException("API key does not exist"); }

            return key.Deployment.AldatorConnectionString;
        }

        public void UpdateDescription(string userName, string orgName, string deploymentName, int apiKeyId, string newDescription)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, orgName, deploymentName);
            UpdateDescription(deployment, apiKeyId, newDescription);
        }

        public void UpdateDescription(string userName, ExternalDeploymentKey externalDeploymentKey, int apiKeyId, string newDescription)
        {
            var deployment = GetDeploymentWithApiKeyEntities(userName, externalDeploymentKey);
            UpdateDescription(deployment, apiKeyId, newDescription);
        }

        /// <summary>
        /// Changes the tracked entity and saves it through the context; throws KeyNotFoundException
        /// when the id is not among this deployment's keys.
        /// </summary>
        private void UpdateDescription(DataLayer.EfClasses.Deployment deployment, int apiKeyId, string newDescription)
        {
            var apiKey = deployment.ApiKeys.SingleOrDefault(k => k.ApiKeyId == apiKeyId);
            if (apiKey == null) { throw new KeyNotFoundException("API key does not exist"); }

            apiKey.Description = newDescription;
            _context.SaveChanges();
            _apiKeysCache.Value.AddOrUpdate(apiKey.KeyValue, string.IsNullOrEmpty(apiKey.Description) ? "" : apiKey.Description);
        }
    }
}
