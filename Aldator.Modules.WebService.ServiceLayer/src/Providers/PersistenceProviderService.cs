/*
 * Manages a deployment's persistence provider connections, which live in three places: connection
 * rows saved through the EF Core DataContext, a per-deployment definition cache holding a
 * serialized definition per connection name, and a per-deployment directory cache holding one list
 * of provider names and types. Adding writes the row first, then the definition, then the
 * directory entry; if either cache step fails, the row and definition are removed again and the
 * exception is rethrown. Deleting removes the row and then attempts both cache removals,
 * collecting their failures into one exception. Grid connections and cache handles are opened
 * lazily and kept per deployment name in plain dictionaries for the life of the instance.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.Common.PersistenceProviderDefinitions;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Connection;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.Common.AlertProviderDefinitions;
using System.Collections.Concurrent;
using System.Data;

namespace Aldator.Modules.WebService.ServiceLayer.Providers
{
    
    // IMPORTANT NOTE: The current implementation depends on a limitation that makes this service only work
    // in single-server mode. Multi-instance support will be added as part of a web service redesign. 

    public class PersistenceProviderService : IPersistenceProviderService, IProviderService
    {        
        /// <summary>
        /// One grid connection per deployment name, reused by both cache getters so a deployment's
        /// directory and definition caches share it.
        /// </summary>
        private Dictionary<string, GridConnection> _connections;
        /// <summary>
        /// Directory cache handles keyed by deployment name; each cache stores a single list under
        /// Constants.PersistenceProviderDirectoryKey.
        /// </summary>
        private Dictionary<string, Cache<string, List<ProviderDirectoryItem>>> _providerDirectoryCaches;
        /// <summary>
        /// Definition cache handles keyed by deployment name; each cache maps a connection name to
        /// its serialized definition string.
        /// </summary>
        private Dictionary<string, Cache<string, string>> _providerDefinitionCaches;
        /// <summary>
        /// Built over the same DataContext passed to this service, and used to resolve deployments
        /// for a user.
        /// </summary>
        private DeploymentService _deploymentService;
        private readonly DataContext _dataContext;

        /// <summary>
        /// All dictionaries start empty; no grid connection is opened until an add or delete first
        /// touches a deployment.
        /// </summary>
        public PersistenceProviderService(DataContext dataContext)
        {
            _providerDirectoryCaches = new Dictionary<string, Cache<string, List<ProviderDirectoryItem>>>();
            _connections = new Dictionary<string, GridConnection>();
            _providerDefinitionCaches = new Dictionary<string, Cache<string, string>>();
            _dataContext = dataContext;
            _deploymentService = new DeploymentService(dataContext);
        }

        /// <summary>
        /// Adds persistence provider, removes or updates out of date persistence providers in DB, server and directory.
        /// </summary>
        /// <param name="userId">Declares what user has access to add persistence providers</param>
        /// <param name="deploymentKey">Declares what deployment we are trying to add persistence providers to.</param>
        /// <param name="connection">Contains the persistence provider we wish to add.</param>
        /// <returns></returns>
        public async Task AddPersistenceProviderAsync(string userId, ExternalDeploymentKey deploymentKey, ConnectionDetails connection)
        {
            // Rejected before the deployment lookup, so alert-provider connections routed through
            // AddProviderAsync also fail here.
            if (!PersistenceProviderStatics.IsPersistenceProvider(connection.Type))
            {
                throw new ArgumentException("The provided connection is not a persistence provider.");
            }

            // Resolves the deployment for this user before anything is written.
            var deployment = _deploymentService.GetDeploymentEntity(userId, deploymentKey);

            // 1) Always makes edits to the database first. Errors here are fatal.
            // 2) For persistence provider definitions, make edits to to the cache.
            // 3) For the directory, make edits to the cache.

            await AddPersistenceProviderAsync(deployment, connection);
        }

        /// <summary>
        /// Deletes persistence providers from the DB, server and provider directory.
        /// </summary>
        /// <param name="userId">Declares what user has access to add persistence providers</param>
        /// <param name="deploymentKey">Declares what deployment we're trying to add persistence provider to.</param>
        /// <param name="connectionName">Declares the persistence provider connection we wish to delete.</param>
        /// <returns></returns>
        public async Task DeletePersistenceProviderAsync(string userId, ExternalDeploymentKey deploymentKey, string connectionName)
        {
            // Check user's access
            GetConnectionDetails(userId, deploymentKey, connectionName, out var deployment, out var connection);

            // The row here is the tracked entity found by name, which the database removal then
            // finds again and deletes.
            await DeletePersistenceProviderAsync(deployment, connection);
        }
                
        #region IProviderService

        /// <summary>
        /// Adds a provider connection; only persistence providers are supported.
        /// </summary>
        public Task AddProviderAsync(string userId, ExternalDeploymentKey deploymentKey, ConnectionDetails connection)
            => AddPersistenceProviderAsync(userId, deploymentKey, connection);

        /// <summary>
        /// Only the name is passed on; the row is looked up again by name and must be a persistence
        /// type, so an alert-provider connection ends in ArgumentException.
        /// </summary>
        public Task DeleteProviderAsync(string userId, ExternalDeploymentKey deploymentKey, DataLayer.EfClasses.Connection connection)
            => DeletePersistenceProviderAsync(userId, deploymentKey, connection.ConnectionName);

        public bool IsPersistenceProviderByType(string connectionType) => PersistenceProviderStatics.IsPersistenceProvider(connectionType);

        /// <summary>
        /// Alert types count for the lookup and listing below, though add and delete accept only
        /// persistence types.
        /// </summary>
        public bool IsAlertProviderByType(string connectionType) => AlertProviderStatics.IsAlertProvider(connectionType);

        /// <summary>
        /// Returns the deployment's provider connection with the given name, or null if there is none.
        /// </summary>
        public DataLayer.EfClasses.Connection GetProviderByName(string userId, ExternalDeploymentKey deploymentKey, string connectionName)
        {
            var deployment = _deploymentService.GetDeploymentEntity(userId, deploymentKey);

            // Explicitly loads the Connections navigation so the in-memory search below sees every
            // row of this deployment.
            _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

            // Returns null both when no row has this name and when the named row is neither a
            // persistence nor an alert type.
            return deployment.Connections.FirstOrDefault(c => c.ConnectionName == connectionName
                && (IsPersistenceProviderByType(c.Type) || IsAlertProviderByType(c.Type)));
        }

        /// <summary>
        /// Returns the deployment's provider connections, as ConnectionService does for its connections.
        /// </summary>
        public Task<DataLayer.EfClasses.Connection[]> SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment)
        {
            // The deployment is taken as given; no user lookup happens in this method.
            _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

            // The filtering is synchronous, so the result is wrapped in a completed task.
            return Task.FromResult(deployment.Connections.Where(c => IsPersistenceProviderByType(c.Type) || IsAlertProviderByType(c.Type)).ToArray());
        }

        #endregion

        #region PersistenceProviderMethods

        /// <summary>
        /// The database is written first so a name already taken fails before any cache is touched.
        /// </summary>
        private async Task AddPersistenceProviderAsync(DataLayer.EfClasses.Deployment deployment, ConnectionDetails connection)
        {
            // Update Persistence Provider Database. Don't catch errors - these are fatal.
            await AddPersistenceProviderToDB(deployment, connection);
            // Only the cache steps are covered; a failure in the database step, such as
            // DuplicateNameException, leaves nothing to undo and must not delete the existing row
            // of that name.
            try
            {
                // Update the persistence provider cache on the AldaTor deployment. Errors here are fatal.
                await AddPersistenceProviderDefinitionAsync(deployment, connection);

                // Update the persistence provider directory cache on the AldaTor deployment.
                await AddPersistenceProviderToDirectoryAsync(deployment, connection);
            }
            catch (Exception)
            {
                // Undo the saved row and definition, so that the same name can be added again.
                var saved = new DataLayer.EfClasses.Connection { ConnectionName = connection.ConnectionName };
                // A stub carrying only ConnectionName is enough, because both removers locate
                // their entries by name.
                await RemovePersistenceProviderFromDB(deployment, saved);
                // The error list this returns is ignored; the exception from the failed cache step
                // is the one reported.
                await RemovePersistenceProviderDefinitionAsync(deployment, saved);
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }
        
        private async Task AddPersistenceProviderToDB(DataLayer.EfClasses.Deployment deployment, ConnectionDetails connectionDetails)
        {
            // Loads the collection so the duplicate check sees rows already saved.
            _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

            // Names must be unique across all of this deployment's connections, not only
            // persistence providers; adding "Orders" fails if any connection of any type is
            // already named "Orders".
            if (deployment.Connections.Any(c => c.ConnectionName == connectionDetails.ConnectionName))
            {
                throw new DuplicateNameException("A connection with this name already exists: " + connectionDetails.ConnectionName);
            }

            if (!PersistenceProviderStatics.IsPersistenceProvider(connectionDetails.Type))
            {
                throw new ArgumentException();
            }

            // New rows start as Initializing; the parameter count is used only as the list's
            // starting capacity.
            var connection = new DataLayer.EfClasses.Connection
            {
                ConnectionName = connectionDetails.ConnectionName,
                Status = ConnectionStatus.Initializing,
                Type = connectionDetails.Type,
                ConnectionParameters = new List<ConnectionParameter>(connectionDetails.Parameters.Count)
            };

            // Each key/value pair becomes one ConnectionParameter with the key as its name and the
            // value as its argument.
            foreach (var param in connectionDetails.Parameters)
            {
                var parameterEntity = new ConnectionParameter
                {
                    ParameterName = param.Key,
                    Argument = param.Value
                };

                connection.ConnectionParameters.Add(parameterEntity);
            }

            // Attaching through the navigation collection lets the single save below insert the
            // connection and its parameters together.
            deployment.Connections.Add(connection);

            await _dataContext.SaveChangesAsync();
        }

        /// <summary>
        /// Cache removals return error messages instead of throwing, so both are attempted even
        /// when the first fails; database errors and directory read errors still throw straight
        /// out.
        /// </summary>
        private async Task DeletePersistenceProviderAsync(DataLayer.EfClasses.Deployment deployment, DataLayer.EfClasses.Connection connection)
        {
            List<string> errors = new List<string>();
            // Runs first; if it throws, neither cache is touched.
            await RemovePersistenceProviderFromDB(deployment, connection);
            errors.AddRange(await RemovePersistenceProviderDefinitionAsync(deployment, connection));
            errors.AddRange(await RemovePersistenceProviderFromDirectoryAsync(deployment, connection));
            // For example, a failed definition removal and a failed directory write produce one
            // exception listing both messages, joined by a comma.
            if (errors.Count > 0)
            {
                throw new ApplicationException($"Deleting the persistence connection encoutered an issue: " + string.Join(", ", errors));
            }
        }
                
        /// <summary>
        /// A name with no row is not an error here; the save still runs, which lets the rollback
        /// call this even when the row was never found.
        /// </summary>
        private async Task RemovePersistenceProviderFromDB(DataLayer.EfClasses.Deployment deployment, DataLayer.EfClasses.Connection connection)
        {
            _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

             // Replaces the argument with the tracked entity, since a stub such as the rollback's
             // is not in the collection and removing it would do nothing.
             connection = deployment.Connections.FirstOrDefault(c => c.ConnectionName == connection.ConnectionName);

            if (connection != null)
            {
                // Removing from the loaded collection is the change the following save persists.
                deployment.Connections.Remove(connection);
            }

            await _dataContext.SaveChangesAsync();
        }
                
        /// <summary>
        /// Read-modify-write of the whole list: the current directory is read, one item is appended
        /// and the full list is written back under the single directory key.
        /// </summary>
        private async Task AddPersistenceProviderToDirectoryAsync(DataLayer.EfClasses.Deployment deployment, ConnectionDetails connection)
        {
            var cache = await GetPersistenceProviderDirectoryCacheAsync(deployment);

            var directory = await GetDirectoryForDeploymentAsync(cache);

            // A second duplicate check against the live directory, since entries there may exist
            // without a database row.
            if (directory.Any(p => p.Name == connection.ConnectionName))
            {
                throw new ApplicationException("A persistence provider with this name already exists");
            }

            directory.Add(new ProviderDirectoryItem(connection.ConnectionName, connection.Type));

            // Added covers a directory key that did not exist yet, Updated an existing one; any
            // other result is treated as failure and triggers the caller's rollback.
            var response = await cache.AddOrUpdateAsync(Constants.PersistenceProviderDirectoryKey, directory);
            if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
            {
                throw new ApplicationException($"The persistence provider directory failed to update: {response.Result}");
            }
        }

        /// <summary>
        /// Failures to write are returned as messages, but a failed read still throws from
        /// GetDirectoryForDeploymentAsync.
        /// </summary>
        private async Task<List<string>> RemovePersistenceProviderFromDirectoryAsync(DataLayer.EfClasses.Deployment deployment, DataLayer.EfClasses.Connection connection)
        {
            List<string> errors = new List<string>();
            var cache = await GetPersistenceProviderDirectoryCacheAsync(deployment);

            var directory = await GetDirectoryForDeploymentAsync(cache);

            ProviderDirectoryItem provider = directory.FirstOrDefault(p => p.Name == connection.ConnectionName);

            // A name missing from the directory is not an error; the list is written back
            // unchanged.
            if (provider != null)
            {
                directory.Remove(provider);
            }

            var response = await cache
                .AddOrUpdateAsync(Constants.PersistenceProviderDirectoryKey, 
                directory);

            if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
            {
                errors.Add($"The persistence provider directory failed to update: {response.Result}");
            }

            return errors;
        }

        // Cache may have live items added/removed by applications
        private async Task<List<ProviderDirectoryItem>> GetDirectoryForDeploymentAsync(Cache<string, List<ProviderDirectoryItem>> cache)
        {
            // Three outcomes: a stored list, no list yet, or a failed read.
            var response = await cache.ReadAsync(Constants.PersistenceProviderDirectoryKey);

            if (response.Result == ServerResult.Retrieved)
            {
                return response.Value;
            }
            else if (response.Result == ServerResult.NotFound)
            {
                // NotFound means no directory exists yet, so an empty list starts a new one.
                return new List<ProviderDirectoryItem>();
            }
            else
            {
                // writing an empty directory back would lose every provider already in it
                throw new ApplicationException($"The persistence provider directory could not be read: {response.Result}");
            }
        }

        private async Task<Cache<string, List<ProviderDirectoryItem>>> GetPersistenceProviderDirectoryCacheAsync(DataLayer.EfClasses.Deployment deployment)
        {
            // Created once per deployment name and reused on later calls.
            if (!_providerDirectoryCaches.ContainsKey(deployment.Name))
            {
                // The connection may already exist if the definition cache getter opened it first.
                if (!_connections.ContainsKey(deployment.Name))
                {
                    // If connecting throws, nothing is stored, so the next call tries again.
                    _connections[deployment.Name] = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);
                }
               
                _providerDirectoryCaches[deployment.Name] = ProviderDirectory.GetCache(_connections[deployment.Name]);
            }

            return _providerDirectoryCaches[deployment.Name];
        }

        /// <summary>
        /// Mirrors the directory getter, but asks for the persistence-type definition cache on the
        /// same shared connection.
        /// </summary>
        private async Task<Cache<string, string>> GetPersistenceProviderDefinitionCacheAsync(DataLayer.EfClasses.Deployment deployment)
        {
            if (!_providerDefinitionCaches.ContainsKey(deployment.Name))
            {
                if (!_connections.ContainsKey(deployment.Name))
                {
                    _connections[deployment.Name] = await GridConnection.ConnectAsync(deployment.AldatorConnectionString);
                }

                _providerDefinitionCaches[deployment.Name] = ProviderDefinitions.GetCache(_connections[deployment.Name], ProviderType.Persistence);
            }

            return _providerDefinitionCaches[deployment.Name];
        }
        
        private async Task AddPersistenceProviderDefinitionAsync(DataLayer.EfClasses.Deployment deployment, ConnectionDetails connection)
        {
            var cache = await GetPersistenceProviderDefinitionCacheAsync(deployment);

            // Only Retrieved blocks the add; NotFound and any other result go on to write the
            // definition.
            var res = await cache.ReadAsync(connection.ConnectionName);
            if (res.Result == ServerResult.Retrieved)
            {
                throw new ApplicationException("A persistence provider definition with the name '" + connection.ConnectionName + "' already exists in this deployment.");
            }

            // Type strings are matched exactly; any other type reaches the default branch and
            // throws, which rolls back the new row.
            switch (connection.Type)
            {
                case "SQL Server":
                    // A missing key yields null, which the empty check below rejects.
                    var sqlConnectionString = connection.Parameters.ContainsKey(PersistenceProviderStatics.SqlConnectionStringParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.SqlConnectionStringParameter.Name]
                            : null;

                    bool createTableIfMissing = false;
                    // A missing or empty value leaves the flag false; otherwise bool.Parse accepts
                    // only "true" or "false" (any case) and throws FormatException for anything
                    // else, such as "yes".
                    if (connection.Parameters.ContainsKey(PersistenceProviderStatics.CreateTableIfMissingParameter.Name) && !string.IsNullOrEmpty(connection.Parameters[PersistenceProviderStatics.CreateTableIfMissingParameter.Name]))
                    {
                        createTableIfMissing = bool.Parse(connection.Parameters[PersistenceProviderStatics.CreateTableIfMissingParameter.Name]);
                    }

                    if (string.IsNullOrEmpty(sqlConnectionString))
                    {
                        throw new ApplicationException($"Unable to retrieve valid value for parameter {PersistenceProviderStatics.SqlConnectionStringParameter}.");
                    }

                    var mssqlDefinition = new MssqlPersistenceProviderDefinition()
                    {
                        ConnectionString = sqlConnectionString,
                        CreateTableIfMissing = createTableIfMissing
                    };

                    // The serialized definition is stored as a string under the connection name;
                    // Added or Updated counts as success.
                    var response = await cache.AddOrUpdateAsync(connection.ConnectionName, mssqlDefinition.Serialize());

                    if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
                    {
                        throw new ApplicationException($"Failed to add persistence provider definition for {connection.ConnectionName}: {response.Result}");
                    }
                    break;

                case "SQLite":
                    // SQLite reads the same connection string parameter name as SQL Server.
                    var sqliteConnectionString = connection.Parameters.ContainsKey(PersistenceProviderStatics.SqlConnectionStringParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.SqlConnectionStringParameter.Name]
                            : null;

                    // Switch sections share one scope, so this reuses the variable declared in the
                    // SQL Server case and must reset it.
                    createTableIfMissing = false;
                    if (connection.Parameters.ContainsKey(PersistenceProviderStatics.CreateTableIfMissingParameter.Name) && !string.IsNullOrEmpty(connection.Parameters[PersistenceProviderStatics.CreateTableIfMissingParameter.Name]))
                    {
                        createTableIfMissing = bool.Parse(connection.Parameters[PersistenceProviderStatics.CreateTableIfMissingParameter.Name]);
                    }

                    if (string.IsNullOrEmpty(sqliteConnectionString))
                    {
                        throw new ApplicationException($"Unable to retrieve valid value for parameter {PersistenceProviderStatics.SqlConnectionStringParameter}.");
                    }

                    var sqliteDefinition = new SqlitePersistenceProviderDefinition()
                    {
                        ConnectionString = sqliteConnectionString,
                        CreateTableIfMissing = createTableIfMissing
                    };

                    // Reuses the response variable declared in the SQL Server case.
                    response = await cache.AddOrUpdateAsync(connection.ConnectionName, sqliteDefinition.Serialize());

                    if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
                    {
                        throw new ApplicationException($"Failed to add persistence provider definition for {connection.ConnectionName}: {response.Result}");
                    }
                    break;

                case "Cosmos DB":
                    var endpointUri = connection.Parameters.ContainsKey(PersistenceProviderStatics.CosmosDbEndpointUriParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.CosmosDbEndpointUriParameter.Name]
                            : null;
                    var primaryKey = connection.Parameters.ContainsKey(PersistenceProviderStatics.CosmosDbPrimaryKeyParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.CosmosDbPrimaryKeyParameter.Name]
                            : null;
                    // The default table name applies only when the key is absent; a present but
                    // empty value is kept as it is.
                    var tableName = connection.Parameters.ContainsKey(PersistenceProviderStatics.TableNameParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.TableNameParameter.Name]
                            : "AldaTorPersistedObjects"; // Provide default table name if none is present.

                    // Endpoint and primary key are required; the table name is not checked.
                    if (string.IsNullOrEmpty(endpointUri) || string.IsNullOrEmpty(primaryKey))
                    {
                        throw new ApplicationException("Unable to retrieve valid values for Cosmos DB Endpoint Uri/Primary Key.");
                    }

                    var cosmosDbDef = new CosmosDbPersistenceProviderDefinition()
                    {
                        EndpointUri = endpointUri,
                        PrimaryKey = primaryKey,
                        TableName = tableName
                    };

                    response = await cache.AddOrUpdateAsync(connection.ConnectionName, cosmosDbDef.Serialize());

                    if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
                    {
                        throw new ApplicationException($"Failed to add persistence provider definition for {connection.ConnectionName}: {response.Result}");
                    }
                    break;


                case "Dynamo DB":
                    var awsRegion = connection.Parameters.ContainsKey(PersistenceProviderStatics.DynamoDbAwsRegionParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.DynamoDbAwsRegionParameter.Name]
                            : null;
                    var accessKeyId = connection.Parameters.ContainsKey(PersistenceProviderStatics.DynamoDbAwsAccessKeyParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.DynamoDbAwsAccessKeyParameter.Name]
                            : null;
                    var secretAccessKey = connection.Parameters.ContainsKey(PersistenceProviderStatics.DynamoDbAwsSecretKeyParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.DynamoDbAwsSecretKeyParameter.Name]
                            : null;
                    // A missing key parses "0"; a non-integer value throws FormatException here,
                    // before the required-field check below.
                    var billingMode = int.Parse(connection.Parameters.ContainsKey(PersistenceProviderStatics.DynamoDbBillingModeParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.DynamoDbBillingModeParameter.Name]
                            : 0.ToString()); // Use the default billing mode if none detected.
                    // Unlike Cosmos DB, there is no default table name; a missing name fails the
                    // check below.
                    tableName = connection.Parameters.ContainsKey(PersistenceProviderStatics.TableNameParameter.Name) ?
                            connection.Parameters[PersistenceProviderStatics.TableNameParameter.Name]
                            : null;

                    if (string.IsNullOrEmpty(awsRegion) || string.IsNullOrEmpty(accessKeyId)
                        || string.IsNullOrEmpty(secretAccessKey) || string.IsNullOrEmpty(tableName))
                    {
                        throw new ApplicationException("Unable to retrieve valid values for Dynamo DB parameters.");
                    }

                    var dynamoDbDef = new DynamoDbPersistenceProviderDefinition()
                    {
                        AccessKeyId = accessKeyId,
                        AwsRegion = awsRegion,
                        BillingMode = (DynamoDbBillingMode)billingMode,
                        SecretAccessKey = secretAccessKey,
                        TableName = tableName
                    };

                    response = await cache.AddOrUpdateAsync(connection.ConnectionName, dynamoDbDef.Serialize());

                    if (response.Result != ServerResult.Added && response.Result != ServerResult.Updated)
                    {
                        throw new ApplicationException($"Failed to add persistence provider definition for {connection.ConnectionName}: {response.Result}");
                    }
                    break;

                default:
                    // Thrown after the duplicate read, so nothing has been written to the
                    // definition cache for this name.
                    throw new ApplicationException("Unsupported persistence provider type: " + connection.Type);
            }
        }

        private async Task<List<string>> RemovePersistenceProviderDefinitionAsync(DataLayer.EfClasses.Deployment deployment, DataLayer.EfClasses.Connection connection)
        {
            List<string> errors = new();
            var cache = await GetPersistenceProviderDefinitionCacheAsync(deployment);

            // Removed and NotFound both count as success, so removing a name that was never
            // defined, as can happen in rollback, adds no error.
            var response = await cache.RemoveAsync(connection.ConnectionName);

            if (response.Result != ServerResult.Removed && response.Result != ServerResult.NotFound)
            {
                errors.Add($"The persistence provider definition with the name '{connection.ConnectionName}' could not be removed from this deployment: {response.Result}.");
            }
            return errors;
        }

        /// <summary>
        /// Used by delete to resolve the deployment for the user and find the named row, throwing
        /// if either step fails.
        /// </summary>
        private void GetConnectionDetails(string userId, ExternalDeploymentKey deploymentKey, string connectionName, out DataLayer.EfClasses.Deployment deployment, out DataLayer.EfClasses.Connection connection)
        {
            // Ensure user has access priviliges. Throws if denied.
            deployment = _deploymentService.GetDeploymentEntity(userId, deploymentKey);

            // Loads the collection so the lookup by name sees every saved row.
            _dataContext.Entry(deployment).Collection(d => d.Connections).Load();

            connection = deployment.Connections.FirstOrDefault(c => c.ConnectionName == connectionName);

            if (connection == null)
            {
                // Thrown without a message when no connection of any type has this name.
                throw new KeyNotFoundException();
            }

            // Keeps delete limited to persistence providers, even for names that match other
            // connection types.
            if (!PersistenceProviderStatics.IsPersistenceProvider(connection.Type))
            {
                throw new ArgumentException("This connection is not a persistence provider.");
            }

        }
        #endregion
    }
}
