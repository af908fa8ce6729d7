using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Aldator.Client;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using Aldator.Modules.WebService.ServiceLayer.ModuleSchema;

namespace Aldator.Modules.WebService.ServiceLayer.Query
{
    using ModuleInstance = Aldator.Modules.WebService.DataLayer.GridModels.ModuleInstance;

    public class QueryService : IQueryService
    {
        private readonly DataContext _context;
        private readonly IModuleSchemaService _moduleSchemaService;
        private readonly IContinuousQueryGridService _continuousQueryGridService;
        private readonly IContinuousQueryResultGridService _queryResultGridService;

        // Query result types
        private const string _tableQueryType = "table";
        private const string _mapQueryType = "map";

        public QueryService(DataContext context, IModuleSchemaService moduleSchemaService, IContinuousQueryGridService continuousQueryGridService, IContinuousQueryResultGridService continuousQueryResultGridService)
        {
            _context = context;
            _moduleSchemaService = moduleSchemaService;
            _continuousQueryGridService = continuousQueryGridService;
            _queryResultGridService = continuousQueryResultGridService;
        }

        /// <summary>
        /// Adds a continuous query to the deployment's datagrid service
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <param name="querySpec">The QuerySpec object that defines the continous query to save and start</param>
        /// <returns></returns>
        public async Task AddContinuousQuery(string userName, string orgName, string deploymentName, QuerySpec querySpec)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            await AddContinuousQuery(deploymentWithLoadedQueries, querySpec);
        }


        public async Task AddContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            await AddContinuousQuery(deploymentWithLoadedQueries, querySpec);
        }

        /// <summary>
        /// Removes a query from the gridservice and database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <param name="queryName">The name of the query to remove</param>
        /// <returns></returns>
        public async Task DeleteContinuousQuery(string userName, string orgName, string deploymentName, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            await DeleteContinuousQuery(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Removes a query from the gridservice and database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="queryName">The name of the query to remove</param>
        /// <returns></returns>
        public async Task DeleteContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            await DeleteContinuousQuery(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Gets the continuous query names for a deployment.  These are the names of queries that can executed against the deployment's gridservice.
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <returns></returns>
        public IEnumerable<string> GetContinuousQueryNames(string userName, string orgName, string deploymentName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            return GetAllContinuousQueries(deploymentWithLoadedQueries).Select(q => q.QueryName);
        }

        /// <summary>
        /// Gets the continuous queries for a deployment.  These are queries that can executed against the deployment's gridservice.
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key where the deployment is located</param>
        /// <returns></returns>
        public IEnumerable<QuerySpec> GetContinuousQueries(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            return GetAllContinuousQueries(deploymentWithLoadedQueries);
        }

        /// <summary>
        /// Gets the results of a continuous query
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <param name="queryName">The name of the continuous query to retrieve results for</param>
        /// <returns></returns>
        public async Task<QueryResult> GetContinuousQueryResults(string userName, string orgName, string deploymentName, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            return await _queryResultGridService.GetAsync(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Gets the results of a continuous query
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key for the deployment</param>
        /// <param name="queryName">The name of the continuous query to retrieve results for</param>
        /// <returns></returns>
        public async Task<QueryResult> GetContinuousQueryResults(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            return await _queryResultGridService.GetAsync(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Gets the continuous query for a deployment.  This is a query that can be executed against the deployment's gridservice.
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <param name="queryName">The name of the continuous query to retrieve</param>
        /// <returns></returns>
        public QuerySpec GetContinuousQuery(string userName, string orgName, string deploymentName, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            return GetContinuousQuery(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Gets the continuous query for a deployment.  This is a query that can be executed against the deployment's gridservice.
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key where the deployment is located</param>
        /// <param name="queryName">The name of the continuous query to retrieve</param>
        /// <returns></returns>
        public QuerySpec GetContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            return GetContinuousQuery(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Ensures continuous queries are loaded in the gridservice.  If you explicitly delete something from the gridservice, this will allow it to be reloaded as long as it is in the database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <returns></returns>
        public async Task SynchronizeDatagridAsync(string userName, string orgName, string deploymentName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            await SynchronizeDatagridAsync(deploymentWithLoadedQueries);
        }

        /// <summary>
        /// Ensures continuous queries are loaded in the gridservice.  If you explicitly delete something from the gridservice, this will allow it to be reloaded as long as it is in the database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key where the deployment is located</param>
        /// <returns></returns>
        public async Task SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            await SynchronizeDatagridAsync(deploymentWithLoadedQueries);
        }

        /// <summary>
        /// Ensures that Continuous Queries from the RDBMS are in sync with the datagrid service
        /// </summary>
        /// <param name="deployment">the deployment to synchronize</param>
        public async Task SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment)
        {
            if (deployment == null)
                throw new ArgumentNullException(nameof(deployment));

            if (string.IsNullOrWhiteSpace(deployment.AldatorConnectionString))
                throw new ArgumentException("Deployment's AldaTor connection string has not been configured.");

            // Load the continuous queries from the database and the keys of those in the gridservice
            IEnumerable<QuerySpec> dbQueries = GetAllContinuousQueries(deployment);
            var gridQueries = await _continuousQueryGridService.GetKeysAsync(deployment);

            await Task.WhenAll(
                dbQueries
                    .Where(query => query.IsRunning && !gridQueries.Contains(query.QueryName))
                    .Select(async query => await _continuousQueryGridService.AddAsync(deployment, query)));
        }

        /// <summary>
        /// Gets all cached results of continuous queries for a given deployment.
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <returns>A collection of all query results</returns>
        public async Task<IEnumerable<QueryResult>> GetAllContinuousQueryResults(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            // Get the list of continuous queries associated with this deployment
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);
            var queryNames = GetAllContinuousQueries(deployment).Select(q => q.QueryName);

            // Initialize a concurrent bag to track the results from the query tasks
            var results = new ConcurrentBag<QueryResult>();

            // Build and await the result-retrieval task list
            await Task.WhenAll(queryNames.Select(async queryName => results.Add(await _queryResultGridService.GetAsync(deployment, queryName))));

            return results.ToList();
        }

        /// <summary>
        /// Helper methods to get the continuous query models directly tied to this query service
        /// </summary>
        /// <param name="deployment">the deployment where the continuous query are for retrieval</param>
        /// <returns></returns>
        private IEnumerable<QuerySpec> GetAllContinuousQueries(DataLayer.EfClasses.Deployment deployment)
        {
            foreach (var queryModel in deployment.Queries.Where(q => q.Continuous))
            {
                var querySpec = new QuerySpec
                {
                    QueryName = queryModel.QueryName,
                    ModelName = queryModel.ModelName,
                    Continuous = true,
                    PropertyNames = string.IsNullOrEmpty(queryModel.PropertyNamesCollection) ? new List<string>() : queryModel.PropertyNamesCollection.Split(','),
                    ResultsType = queryModel.ResultsType,
                    RowLimit = queryModel.RowLimit,
                    AIGenerated = queryModel.AIGenerated,
                    AnomalyPropertyNames = string.IsNullOrEmpty(queryModel.AnomalyPropertyNames) ? new List<string>() : queryModel.AnomalyPropertyNames.Split(','),
                    MaxAnomalyDataPoints = queryModel.MaxAnomalyDataPoints,
                    SaveAnomalyDataIntervalSec = queryModel.SaveAnomalyDataIntervalSec,
                    LastAnomalyCaptureTime = queryModel.LastAnomalyCaptureTime,
                    AnomalyDetectionEnabled = queryModel.AnomalyDetectionEnabled,
                    Where = string.IsNullOrEmpty(queryModel.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(queryModel.WhereClause),
                    IconShape = queryModel.IconShape,
                    IconColor = queryModel.IconColor,
                    IconUrl = queryModel.IconUrl,
                    IconName = queryModel.IconName,
                    IsRunning = queryModel.IsRunning,
                    AnomalyPrompt = queryModel.AnomalyPrompt
                };

                yield return querySpec;
            }
        }

        /// <summary>
        /// Helper that gets the deployment entity with the query entities loaded in it
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <returns></returns>
        private DataLayer.EfClasses.Deployment GetDeploymentWithQueryEntities(string userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            if (string.IsNullOrEmpty(deploymentName))
                throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName));

            // Get the deployment.  This ensures the deployment and organization actually exist
            var deploymentService = new DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);

            // Load the queries in the deployment
            _context.Entry(deployment)
                .Collection(d => d.Queries)
                .Query()
                .Load();

            return deployment;
        }

        /// <summary>
        /// Helper that gets the deployment entity with the query entities loaded in it
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <returns></returns>
        private DataLayer.EfClasses.Deployment GetDeploymentWithQueryEntities(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName cannot be blank", nameof(userName));

            // Get the deployment.  This ensures the deployment and organization actually exist
            var deploymentService = new DeploymentService(_context);
            var deployment = deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);

            // Load the queries in the deployment
            _context.Entry(deployment)
                .Collection(d => d.Queries)
                .Query()
                .Load();

            return deployment;
        }

        /// <summary>
        /// Adds a continuous query to the system if it's type is continuous
        /// </summary>
        /// <param name="deployment">The deployment entity that contains the query entities</param>
        /// <param name="querySpec">The querySpec object</param>
        /// <returns></returns>
        public async Task AddContinuousQuery(DataLayer.EfClasses.Deployment deployment, QuerySpec querySpec)
        {
            if (querySpec == null)
                throw new ArgumentNullException(nameof(querySpec));

            if (!querySpec.Continuous)
                throw new ApplicationException("Only continuous queries can be saved to the system.");

            // Check if we already have a query with the same name.  We don't allow this.
            var existingQuerySpec = await _continuousQueryGridService.GetAsync(deployment, querySpec.QueryName);

            if (existingQuerySpec != null)
                throw new ApplicationException($"A continuous query named {querySpec.QueryName} already exists within this deployment.");

            // Getting the type of the values in the where clause when we save
            if (querySpec.Where?.Any() == true)
            {
                // Get the model schema
                var moduleSchema = await _moduleSchemaService.GetPropertiesAsync(deployment, querySpec.ModelName);

                try
                {
                    // Trying to get the Where clause property types.  If the inner properties in case doesn't match what is in the schema, it will fail
                    querySpec.Where.GetWherePropertyTypes(moduleSchema);
                }
                catch (KeyNotFoundException keyNotFoundException)
                {
                    throw new ApplicationException($"Could not retrieve schema type information for model {querySpec.ModelName}", keyNotFoundException);
                }
            }

            // Add the query to the gridservice
            await _continuousQueryGridService.AddAsync(deployment, querySpec);
        }

        /// <summary>
        /// Deletes a continuous query from the database and removes it from the gridservice
        /// </summary>
        /// <param name="deployment">the deployment entity that contains the query entities to delete</param>
        /// <param name="queryName">the name of the continuous query to remove</param>
        /// <returns></returns>
        private async Task DeleteContinuousQuery(DataLayer.EfClasses.Deployment deployment, string queryName)
        {
            // Get the Query Entity we want to delete
            var queryToDelete = deployment.Queries.SingleOrDefault(q => q.QueryName == queryName);
            if (queryToDelete == null)
                throw new KeyNotFoundException($"Query '{queryName}' does not exist");

            // Remove the continuous query from the gridservice
            await _continuousQueryGridService.RemoveAsync(deployment, queryName);

            // Remove the query from the database
            _context.Remove(queryToDelete);
            await _context.SaveChangesAsync();
        }

        private async Task ResumeExistingContinuousQuery(DataLayer.EfClasses.Deployment deployment, string queryName)
        {
            // Get the Query Entity we want to resume
            var existingQuery = deployment.Queries.SingleOrDefault(q => q.QueryName == queryName);
            if (existingQuery != null)
            {
                if (!existingQuery.Continuous)
                {
                    throw new ArgumentException("The provided query must be a continuous query.");
                }
                if (existingQuery.IsRunning)
                {
                    throw new ArgumentException("The provided query is already running.");
                }

                // Add the query if it does exist
                var querySpec = new QuerySpec
                {
                    IsRunning = true,
                    IconShape = existingQuery.IconShape,
                    Continuous = existingQuery.Continuous,
                    IconColor = existingQuery.IconColor,
                    IconName = existingQuery.IconName,
                    IconUrl = existingQuery.IconUrl,
                    ModelName = existingQuery.ModelName,
                    PropertyNames = string.IsNullOrEmpty(existingQuery.PropertyNamesCollection) ? new List<string>() : existingQuery.PropertyNamesCollection.Split(','),
                    QueryName = existingQuery.QueryName,
                    ResultsType = existingQuery.ResultsType,
                    RowLimit = existingQuery.RowLimit,
                    AIGenerated = existingQuery.AIGenerated,
                    AnomalyPropertyNames = string.IsNullOrEmpty(existingQuery.AnomalyPropertyNames) ? new List<string>() : existingQuery.AnomalyPropertyNames.Split(','),
                    MaxAnomalyDataPoints = existingQuery.MaxAnomalyDataPoints,
                    SaveAnomalyDataIntervalSec = existingQuery.SaveAnomalyDataIntervalSec,
                    LastAnomalyCaptureTime = existingQuery.LastAnomalyCaptureTime,
                    AnomalyDetectionEnabled = existingQuery.AnomalyDetectionEnabled,
                    Where = string.IsNullOrEmpty(existingQuery.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(existingQuery.WhereClause),
                    AnomalyPrompt = existingQuery.AnomalyPrompt
                };

                // Add the query to the gridservice
                await _continuousQueryGridService.AddAsync(deployment, querySpec);

                // Update the query in the Database
                existingQuery.IsRunning = true;
                await _context.SaveChangesAsync();
            }
            else
            {
                throw new KeyNotFoundException();
            }
        }

        private async Task StopExistingContinuousQuery(DataLayer.EfClasses.Deployment deployment, string queryName)
        {
            // Get the Query Entity we want to stop
            var existingQuery = deployment.Queries.SingleOrDefault(q => q.QueryName == queryName);
            if (existingQuery == null)
                throw new KeyNotFoundException($"Query '{queryName}' does not exist");

            if (!existingQuery.Continuous)
            {
                throw new ArgumentException("The provided query must be a continuous query.");
            }

            // Remove the continuous query from the gridservice
            await _continuousQueryGridService.RemoveAsync(deployment, queryName);

            // Update the query in the Database
            existingQuery.IsRunning = false;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Helper method to get the continuous query from a deployment
        /// </summary>
        /// <param name="deployment">The deployment entity that contains the query entities</param>
        /// <param name="queryName">The name of the query to retrieve</param>
        /// <returns></returns>
        private QuerySpec GetContinuousQuery(DataLayer.EfClasses.Deployment deployment, string queryName)
        {
            // Get the Query Entity we want to retrieve
            var query = deployment.Queries.SingleOrDefault(q => q.QueryName == queryName);
            if (query == null)
                throw new KeyNotFoundException($"Query '{queryName}' does not exist");

            var querySpec = new QuerySpec
            {
                QueryName = query.QueryName,
                ModelName = query.ModelName,
                Continuous = true,
                PropertyNames = string.IsNullOrEmpty(query.PropertyNamesCollection) ? new List<string>() : query.PropertyNamesCollection.Split(','),
                ResultsType = query.ResultsType,
                RowLimit = query.RowLimit,
                AIGenerated = query.AIGenerated,
                Where = string.IsNullOrEmpty(query.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(query.WhereClause),
                IconShape = query.IconShape,
                IconColor = query.IconColor,
                IconUrl = query.IconUrl,
                IconName = query.IconName,
                IsRunning = query.IsRunning,
                AnomalyPropertyNames = string.IsNullOrEmpty(query.AnomalyPropertyNames) ? new List<string>() : query.AnomalyPropertyNames.Split(','),
                MaxAnomalyDataPoints = query.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = query.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = query.LastAnomalyCaptureTime,
                AnomalyDetectionEnabled = query.AnomalyDetectionEnabled,
                AnomalyPrompt = query.AnomalyPrompt
            };

            return querySpec;
        }

        /// <summary>
        /// Executes an adhoc query against a module's cache
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="orgName">The organization name where the deployment is located</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <param name="querySpec">The QuerySpec object that describes the query to execute</param>
        /// <returns></returns>
		public Task<QueryResult> Query(string userName, string orgName, string deploymentName, QuerySpec querySpec)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, orgName, deploymentName);

            return Query(deployment, querySpec);
        }

        /// <summary>
        /// Executes an adhoc query against a module's cache
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key where the deployment is located</param>
        /// <param name="querySpec">The QuerySpec object that describes the query to execute</param>
        /// <returns></returns>
        public Task<QueryResult> Query(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            return Query(deployment, querySpec);
        }

        public async Task<(QuerySpec ValidQuerySpec, List<string> Errors)> EnsureQueryIsValid(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec)
        {
            IDictionary<string, string> moduleSchema = null;
            var externalDeployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);
            var errors = new List<string>();
            var propertyNames = new List<string>();
            propertyNames.AddRange(querySpec.PropertyNames);

            var validQuerySpec = new QuerySpec
            {
                IconShape = querySpec.IconShape,
                IconColor = querySpec.IconColor,
                IconUrl = querySpec.IconUrl,
                IconName = querySpec.IconName,
                Continuous = querySpec.Continuous,
                ModelName = querySpec.ModelName,
                PropertyNames = propertyNames,
                QueryName = querySpec.QueryName,
                ResultsType = querySpec.ResultsType,
                RowLimit = querySpec.RowLimit,
                Where = querySpec.Where,
                IsRunning = querySpec.IsRunning,
                AIGenerated = querySpec.AIGenerated,
                AnomalyPropertyNames = querySpec.AnomalyPropertyNames,
                MaxAnomalyDataPoints = querySpec.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = querySpec.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = querySpec.LastAnomalyCaptureTime,
                AnomalyDetectionEnabled = querySpec.AnomalyDetectionEnabled,
                AnomalyPrompt = querySpec.AnomalyPrompt
            };

            if (validQuerySpec.Continuous && string.IsNullOrEmpty(validQuerySpec.QueryName))
            {
                errors.Add("A continuous query must be named.");
            }

            if (validQuerySpec.ResultsType == _mapQueryType)
            {
                if (string.IsNullOrEmpty(validQuerySpec.QueryName))
                {
                    errors.Add("A map query must be named.");
                }

                if (string.IsNullOrEmpty(validQuerySpec.IconShape) || string.IsNullOrEmpty(validQuerySpec.IconColor))
                {
                    errors.Add("A map query should have both iconShape and iconColor.");
                }
            }
            else if (validQuerySpec.ResultsType == _tableQueryType)
            {
                if (string.IsNullOrEmpty(validQuerySpec.QueryName))
                {
                    errors.Add("A table query should be named.");
                }

                if (!string.IsNullOrEmpty(validQuerySpec.IconShape) || !string.IsNullOrEmpty(validQuerySpec.IconColor))
                {
                    errors.Add("A table query should not have iconShape or iconColor.");
                }
            }
            else
            {
                errors.Add("A query must have a result type defined (table or map)");
            }

            // Get the model schema
            moduleSchema = await _moduleSchemaService.GetPropertiesAsync(externalDeployment, querySpec.ModelName);

            // Getting the type of the values in the where clause when we save
            if (validQuerySpec.Where?.Any() == true)
            {
                try
                {
                    // Trying to get the Where clause property types.  If the inner properties in case doesn't match what is in the schema, it will fail
                    validQuerySpec.Where.GetWherePropertyTypes(moduleSchema);
                }
                catch (KeyNotFoundException keyNotFoundException)
                {
                    throw new ApplicationException($"Could not retrieve schema type information for model {querySpec.ModelName}", keyNotFoundException);
                }
            }

            // Ensure that where clause statement values match the type of the target module property 
            var typeErrors = validQuerySpec.Where.EnsureTypeCorrectnessForWhereClauseValues(moduleSchema);

            if (typeErrors.Count > 0)
            {
                errors.AddRange(typeErrors);
            }

            var (latLonErrors, fixedPropertyNames) = await EnsureLatitudeLongitude(externalDeployment, validQuerySpec, propertyNames, moduleSchema);

            if (latLonErrors.Count > 0)
            {
                errors.AddRange(latLonErrors);
            }

            if (errors.Count == 0)
            {
                validQuerySpec.PropertyNames = fixedPropertyNames;
                return (ValidQuerySpec: validQuerySpec, Errors: errors);
            }

            if (errors.Count > 0)
            {
                return (ValidQuerySpec: null, Errors: errors);
            }

            return (ValidQuerySpec: validQuerySpec, Errors: errors);
        }

        private Task<(List<string> Errors, List<string> FixedPropertyNames)> EnsureLatitudeLongitude(DataLayer.EfClasses.Deployment deployment, QuerySpec querySpec, List<string> originalPropertyList, IDictionary<string, string> moduleSchema)
        {
            var errors = new List<string>();
            var propertyNames = new List<string>();
            var propertyCount = 0;

            if (querySpec.ResultsType == _mapQueryType)
            {
                var latLonProperties = new List<List<string>> { new List<string> { "Lat", "Lon" }, new List<string> { "Latitude", "Longitude" } };

                // Go through all variations of the Lat-Lon property naming
                for (int latLonVariation = 0; latLonVariation < latLonProperties.Count; latLonVariation++)
                {
                    var latLonNames = latLonProperties[latLonVariation];

                    // Reset after going through variation
                    bool? isCaseSensitive = null;

                    if(latLonVariation > 0)
                    {
                        propertyCount = 0;
                        propertyNames = new List<string>();
                        errors = new List<string>();
                    }

                    foreach (var latLonName in latLonNames)
                    {
                        
                        var foundProperty = false;

                        var name = isCaseSensitive == true ? latLonName.ToLower() : latLonName;

                        // Validate whether the property exists if it has been explicitly set or the property doesn't exist when in the case-sensitive search
                        if (!moduleSchema.ContainsKey(name))
                        {
                            // true for case-sensitive search while false for case-insensitive search
                            if (isCaseSensitive == null)
                            {
                                // Having not found the Lat or Lon property, do a case-insensitive search
                                if(moduleSchema.ContainsKey(latLonName.ToLower()))
                                {
                                    isCaseSensitive = true;
                                    foundProperty = true;
                                    propertyCount++;
                                }
                                else
                                {
                                    errors.Add($"The model does not have the {latLonName} property, which is necessary for a map query.");
                                }
                            }
                            else
                            {
                                if (isCaseSensitive == false)
                                {
                                    errors.Add("Inconsistent naming of properties for latitude and longitude.");
                                }
                                else
                                {
                                    errors.Add($"The model does not have the {latLonName} property, which is necessary for a map query.");
                                }
                            }
                        }
                        else
                        {
                            foundProperty = true;
                            propertyCount++;
                        }

                        if(foundProperty)
                        {
                            // Duplicates not allowed
                            var fixedName = isCaseSensitive == true ? latLonName.ToLower() : latLonName;
                            if (!querySpec.PropertyNames.Contains(fixedName))
                            {
                                // Adds the latitude / longitude property if they were missing.  
                                // If this list == 0 at the end, we did not have to update anything.  If the same length, we did so we must update the query name
                                propertyNames.Add(fixedName);
                            }
                        }
                    }

                    // Both Lat and Lon are properly defined
                    if (propertyCount == latLonNames.Count)
                    {
                        if (propertyNames?.Count > 0)
                        {
                            originalPropertyList.AddRange(propertyNames);
                        }

                        return Task.FromResult((Errors: errors, FixedPropertyNames: originalPropertyList));
                    }
                }
            }

            // Unspecified error? Or this is a table query.
            return Task.FromResult((Errors: errors, FixedPropertyNames: originalPropertyList));
        }

        private async Task<QueryResult> Query(DataLayer.EfClasses.Deployment deployment, QuerySpec querySpec)
        {
            if (querySpec == null)
                throw new ArgumentNullException(nameof(querySpec));

            var querySpecBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(querySpec));

            // Call the grid service
            var response = (await CacheFactory<string, ModuleInstance>.GetCacheAsync(deployment.AldatorConnectionString, querySpec.ModelName, BuildCache))
                .ServerInvoke(querySpecBytes, "__aldator_svr_inv_IG", new TimeSpan(0, 0, 20));

            if (response.Result != ServerResult.InvokeCompleted)
            {
                // Got an exception on the Aldator gridservice
                throw new ApplicationException($"Could not complete the query for model {querySpec.ModelName} due to an internal error. Please contact Contoso Systems if this issue persists.");
            }

            // After running an adhoc query, add it to the database query table if it is not saved yet
            if (deployment.Queries?.Any(q => q.QueryName == querySpec.QueryName) != true)
            {
                await AddQueryToDb(deployment, querySpec);
                if (querySpec.Continuous)
                {
                    await AddContinuousQuery(deployment, querySpec);
                }
            }

            if (response.ResultObject?.Any() != true)
                return null;

            return JsonConvert.DeserializeObject<QueryResult>(Encoding.UTF8.GetString(response.ResultObject));
        }

        /// <summary>
        /// Executes a saved query from the database against a module's cache
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="deploymentKey">The key the deployment is identified by</param>
        /// <param name="queryName">The name of the query to execute</param>
        /// <returns></returns>
        public async Task<QueryResult> RunQuery(string userName, ExternalDeploymentKey deploymentKey, string queryName)
        {
            if (string.IsNullOrEmpty(queryName))
            {
                throw new ArgumentNullException(nameof(queryName));
            }
            var deployment = GetDeploymentWithQueryEntities(userName, deploymentKey);
            var queryModel = deployment.Queries.FirstOrDefault(q => q.QueryName == queryName);
            if (queryModel == null)
            {
                throw new KeyNotFoundException($"No query with the name '{queryName}' was found");
            }
            if (queryModel.Continuous && queryModel.IsRunning)
            {
                return await GetContinuousQueryResults(userName, deploymentKey, queryName);
            }
            var querySpec = new QuerySpec
            {
                Continuous = false,
                IconColor = queryModel.IconColor,
                IconShape = queryModel.IconShape,
                IconName = queryModel.IconName,
                IconUrl = queryModel.IconUrl,
                IsRunning = queryModel.IsRunning,
                ModelName = queryModel.ModelName,
                PropertyNames = string.IsNullOrEmpty(queryModel.PropertyNamesCollection) ? new List<string>() : queryModel.PropertyNamesCollection.Split(",").ToList(),
                QueryName = queryModel.QueryName,
                ResultsType = queryModel.ResultsType,
                RowLimit = queryModel.RowLimit,
                AIGenerated = queryModel.AIGenerated,
                Where = string.IsNullOrEmpty(queryModel.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(queryModel.WhereClause),
                AnomalyPropertyNames = string.IsNullOrEmpty(queryModel.AnomalyPropertyNames) ? new List<string>() : queryModel.AnomalyPropertyNames.Split(','),
                MaxAnomalyDataPoints = queryModel.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = queryModel.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = queryModel.LastAnomalyCaptureTime,
                AnomalyDetectionEnabled = queryModel.AnomalyDetectionEnabled,
                AnomalyPrompt = queryModel.AnomalyPrompt,

            };

            var querySpecBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(querySpec));

            // Call the gridservice
            var response = (await CacheFactory<string, ModuleInstance>.GetCacheAsync(deployment.AldatorConnectionString, querySpec.ModelName, BuildCache))
                .ServerInvoke(querySpecBytes, "__aldator_svr_inv_IG", new TimeSpan(0, 0, 20));

            if (response.Result != ServerResult.InvokeCompleted)
            {
                // Got an exception on the Aldator gridservice
                throw new ApplicationException($"Could not complete the query for model {querySpec.ModelName} due to an internal error. Please contact Contoso Systems if this issue persists");
            }

            if (response.ResultObject?.Any() != true)
                return null;
            return JsonConvert.DeserializeObject<QueryResult>(Encoding.UTF8.GetString(response.ResultObject));
        }

        /// <summary>
        /// Helper for retrieving the AldaTor cache
        /// </summary>
        /// <param name="gridConnection">A Aldator gridservice connection</param>
        /// <param name="cacheName">The name of the cache</param>
        /// <returns></returns>
        private Cache<string, ModuleInstance> BuildCache(GridConnection gridConnection, string cacheName)
        {
            return new CacheBuilder<string, ModuleInstance>(cacheName, gridConnection)
                 .SetSerialization(SLHelper.JsonSerializeWithEventInfoHeader, SLHelper.JsonDeserializeWithEventInfoHeader)
                 .Build();
        }

        /// <summary>
        /// Saves a query to the query table in the database so it may be run at a later time
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="querySpec">The QuerySpec object that describes the query</param>
        /// <returns></returns>
        public async Task<bool> AddQueryToDb(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);
            return await AddQueryToDb(deployment, querySpec);
        }

        /// <summary>
        /// Saves a query to the query table in the database so it may be run at a later time
        /// </summary>
        /// <param name="deployment">The deployment containing the queries</param>
        /// <param name="querySpec">The QuerySpec object that describes the query</param>
        /// <returns></returns>
        public async Task<bool> AddQueryToDb(DataLayer.EfClasses.Deployment deployment, QuerySpec querySpec)
        {
            if (querySpec == null)
            {
                throw new ArgumentNullException(nameof(querySpec));
            }

            var existingQuery = deployment.Queries?.FirstOrDefault(q => q.QueryName == querySpec.QueryName);
            if (existingQuery != null)
            {
                throw new ApplicationException($"A query named {querySpec.QueryName} already exists within this deployment. If you want to update it, please use the UpdateQuery endpoint.");
            }

            // Getting the type of the values in the where clause when we save
            if (querySpec.Where?.Any() == true)
            {
                // Get the model schema
                var moduleSchema = await _moduleSchemaService.GetPropertiesAsync(deployment, querySpec.ModelName);

                try
                {
                    // Trying to get the Where clause property types.  If the inner properties in case doesn't match what is in the schema, it will fail
                    querySpec.Where.GetWherePropertyTypes(moduleSchema);
                }
                catch (KeyNotFoundException keyNotFoundException)
                {
                    throw new ApplicationException($"Could not retrieve schema type information for model {querySpec.ModelName}", keyNotFoundException);
                }
            }


            var queryModel = new DataLayer.EfClasses.Query
            {
                QueryName = querySpec.QueryName,
                IconShape = querySpec.IconShape,
                IconColor = querySpec.IconColor,
                IconName = querySpec.IconName,
                IconUrl = querySpec.IconUrl,
                Continuous = querySpec.Continuous,
                IsRunning = querySpec.IsRunning,
                PropertyNamesCollection = String.Join(',', querySpec.PropertyNames),
                ModelName = querySpec.ModelName,
                RowLimit = querySpec.RowLimit,
                ResultsType = querySpec.ResultsType,
                AIGenerated = querySpec.AIGenerated,
                WhereClause = JsonConvert.SerializeObject(querySpec.Where),
                AnomalyPropertyNames = querySpec.AnomalyPropertyNames?.Any() is true ? string.Join(",", querySpec.AnomalyPropertyNames) : string.Empty,
                MaxAnomalyDataPoints = querySpec.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = querySpec.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = querySpec.LastAnomalyCaptureTime,
                AnomalyDetectionEnabled = querySpec.AnomalyDetectionEnabled,
                AnomalyPrompt = querySpec.AnomalyPrompt
            };

            deployment.Queries.Add(queryModel);
            await _context.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Loads an individual query from the database by its name
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="queryName">The name of the query</param>
        /// <returns></returns>
        public QuerySpec LoadQueryFromDb(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            if(string.IsNullOrEmpty(queryName))
            {
                throw new ArgumentNullException($"The name of the query cannot be empty.");
            }

            var queryModel = deployment.Queries?.FirstOrDefault(q => q.QueryName == queryName);
            if (queryModel == null)
            {
                return null;
            }

            return new QuerySpec
            {
                Continuous = queryModel.Continuous,
                IconShape = queryModel.IconShape,
                IconColor = queryModel.IconColor,
                IconUrl = queryModel.IconUrl,
                IconName = queryModel.IconName,
                ModelName = queryModel.ModelName,
                IsRunning = queryModel.IsRunning,
                PropertyNames = string.IsNullOrEmpty(queryModel.PropertyNamesCollection) ? new List<string>() : queryModel.PropertyNamesCollection.Split(",").ToList(),
                QueryName = queryModel.QueryName,
                ResultsType = queryModel.ResultsType,
                AIGenerated = queryModel.AIGenerated,
                Where = string.IsNullOrEmpty(queryModel.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(queryModel.WhereClause),
                RowLimit = queryModel.RowLimit,
                AnomalyPropertyNames = string.IsNullOrEmpty(queryModel.AnomalyPropertyNames) ? new List<string>() : queryModel.AnomalyPropertyNames.Split(','),
                MaxAnomalyDataPoints = queryModel.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = queryModel.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = queryModel.LastAnomalyCaptureTime,
                AnomalyDetectionEnabled = queryModel.AnomalyDetectionEnabled,
                AnomalyPrompt = queryModel.AnomalyPrompt
            };
        }

        /// <summary>
        /// Loads all of the queries from the database for the deployment
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <returns></returns>
        public IEnumerable<QuerySpec> GetQueriesFromDb(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            if(deployment == null) 
            {
                throw new Exception($"The deployment info is invalid.");
            }

            return deployment.Queries.Select(q => new QuerySpec
            {
                Continuous = q.Continuous,
                IconShape = q.IconShape,
                IconColor = q.IconColor,
                IconUrl = q.IconUrl,
                IconName = q.IconName,
                ModelName = q.ModelName,
                IsRunning = q.IsRunning,
                PropertyNames = string.IsNullOrEmpty(q.PropertyNamesCollection) ? new List<string>() : q.PropertyNamesCollection.Split(",").ToList(),
                QueryName = q.QueryName,
                ResultsType = q.ResultsType,
                AIGenerated = q.AIGenerated,
                Where = string.IsNullOrEmpty(q.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(q.WhereClause),
                RowLimit = q.RowLimit,
                AnomalyPropertyNames = string.IsNullOrEmpty(q.AnomalyPropertyNames) ? new List<string>() : q.AnomalyPropertyNames.Split(','),
                MaxAnomalyDataPoints = q.MaxAnomalyDataPoints,
                SaveAnomalyDataIntervalSec = q.SaveAnomalyDataIntervalSec,
                LastAnomalyCaptureTime = q.LastAnomalyCaptureTime,
                AnomalyDetectionEnabled = q.AnomalyDetectionEnabled,
                AnomalyPrompt = q.AnomalyPrompt
            });
        }

        /// <summary>
        /// Removes a query from the query table in the database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="queryName">The name of the query to remove</param>
        /// <returns></returns>
        public async Task<bool> DeleteQueryFromDb(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);
            if (deployment == null)
            {
                throw new Exception($"The deployment info is invalid.");
            }

            // Get the Query Entity we want to remove
            var queryToDelete = deployment.Queries.SingleOrDefault(q => q.QueryName == queryName);
            if (queryToDelete == null)
                throw new KeyNotFoundException($"Query '{queryName}' does not exist");

            // Remove the continuous query from the gridservice
            // This will work as long as it's present there. Otherwise, a DB entry may exist, but not be loaded in gridservice yet
            if (queryToDelete.Continuous)
            {
                await _continuousQueryGridService.RemoveAsync(deployment, queryName);
            }

            // Remove the query from the database
            _context.Remove(queryToDelete);
            await _context.SaveChangesAsync();

            return true;
        }
        /// <summary>
        /// Removes all queries for dedicated deployment from the queries table in the database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <returns></returns>
        public async Task DeleteAllQueriesFromDb(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);
            if (deployment == null)
            {
                throw new Exception($"The deployment info is invalid.");
            }

            var queriesToDelete = deployment.Queries;
            
            if (queriesToDelete == null || queriesToDelete.Count() == 0)
            {
                return;
            }

            //Remove all continuous queries from the gridservice
            //This will work as long as it's present there. Otherwise, a DB entry may exist, but not be loaded in gridservice yet
            foreach (var queryToDelete in queriesToDelete.Where(q => q.Continuous))
            {
                await _continuousQueryGridService.RemoveAsync(deployment, queryToDelete.QueryName);
            }
            //Remove all from the database. 
            _context.RemoveRange(queriesToDelete);
            await _context.SaveChangesAsync();
        }

        /// <summary>
		/// Updates a query in the query table in the database
		/// </summary>
		/// <param name="userName">The username of the requester</param>
		/// <param name="externalDeploymentKey">The key the external deployment is identified by</param>
        /// <param name="queryName">The name of the query to update</param>
		/// <param name="querySpec">The updated QuerySpec object that defines the query to update</param>
		/// <returns></returns>
		public async Task<bool> UpdateQueryInDb(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName, QuerySpec querySpec)
        {
            if (querySpec == null)
            {
                throw new ArgumentNullException($"The querySpec object cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(queryName))
            {
                throw new ArgumentNullException($"The query name cannot be empty.");
            }

            var deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            // Get the query object we are going to update
            var existingQuery = deployment.Queries?.FirstOrDefault(q => q.QueryName == queryName);
            if (existingQuery == null)
            {
                throw new ApplicationException($"No query named {querySpec.QueryName} could be found within this deployment.");
            }

            // Getting the type of the values in the where clause when we save
            if (querySpec.Where?.Any() == true)
            {
                // Get the model schema
                var moduleSchema = await _moduleSchemaService.GetPropertiesAsync(deployment, querySpec.ModelName);

                try
                {
                    // Trying to get the Where clause property types.  If the inner properties in case doesn't match what is in the schema, it will fail
                    querySpec.Where.GetWherePropertyTypes(moduleSchema);
                }
                catch (KeyNotFoundException keyNotFoundException)
                {
                    throw new ApplicationException($"Could not retrieve schema type information for model {querySpec.ModelName}", keyNotFoundException);
                }
            }

            existingQuery.QueryName = querySpec.QueryName;
            existingQuery.IconShape = querySpec.IconShape;
            existingQuery.IconColor = querySpec.IconColor;
            existingQuery.IconName = querySpec.IconName;
            existingQuery.IconUrl = querySpec.IconUrl;
            var wasContinuous = existingQuery.Continuous;
            existingQuery.Continuous = querySpec.Continuous;
            existingQuery.PropertyNamesCollection = String.Join(',', querySpec.PropertyNames);
            existingQuery.ModelName = querySpec.ModelName;
            existingQuery.RowLimit = querySpec.RowLimit;
            existingQuery.ResultsType = querySpec.ResultsType;
            existingQuery.AIGenerated = querySpec.AIGenerated;
            existingQuery.AnomalyPropertyNames = querySpec.AnomalyPropertyNames?.Any() is true ? string.Join(",", querySpec.AnomalyPropertyNames) : string.Empty;
            existingQuery.MaxAnomalyDataPoints = querySpec.MaxAnomalyDataPoints;
            existingQuery.SaveAnomalyDataIntervalSec = querySpec.SaveAnomalyDataIntervalSec;
            existingQuery.LastAnomalyCaptureTime = querySpec.LastAnomalyCaptureTime;
            existingQuery.AnomalyDetectionEnabled = querySpec.AnomalyDetectionEnabled;
            existingQuery.WhereClause = JsonConvert.SerializeObject(querySpec.Where);
            existingQuery.AnomalyPrompt = querySpec.AnomalyPrompt;

            if((wasContinuous || querySpec.Continuous) && existingQuery.IsRunning)
            {
                // Update the query in the gridservice if it is currently running
                await _continuousQueryGridService.RemoveAsync(deployment, queryName);
                if (querySpec.Continuous)
                    await _continuousQueryGridService.AddAsync(deployment, querySpec);
                else
                    existingQuery.IsRunning = false;
            }

            await _context.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Runs an existing continuous query from the database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="queryName">The name of the query to resume</param>
        /// <returns></returns>
        public async Task ResumeExistingContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            DataLayer.EfClasses.Deployment deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            await ResumeExistingContinuousQuery(deploymentWithLoadedQueries, queryName);
        }

        /// <summary>
        /// Stops an exisiting continuous query from the database
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="queryName">The name of the query to stop</param>
        /// <returns></returns>
        public async Task StopExistingContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName)
        {
            var deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            await StopExistingContinuousQuery(deploymentWithLoadedQueries, queryName);
        }

        public IEnumerable<QuerySpec> GetMapQueries(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            DataLayer.EfClasses.Deployment deploymentWithLoadedQueries = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            return GetMapQueries(deploymentWithLoadedQueries);
        }

        private IEnumerable<QuerySpec> GetMapQueries(DataLayer.EfClasses.Deployment deployment)
        {
            foreach (var queryModel in deployment.Queries.Where(q => q.ResultsType == _mapQueryType))
            {
                var querySpec = new QuerySpec
                {
                    QueryName = queryModel.QueryName,
                    ModelName = queryModel.ModelName,
                    Continuous = queryModel.Continuous,
                    PropertyNames = string.IsNullOrEmpty(queryModel.PropertyNamesCollection) ? new List<string>() : queryModel.PropertyNamesCollection.Split(','),
                    ResultsType = queryModel.ResultsType,
                    RowLimit = queryModel.RowLimit,
                    AIGenerated = queryModel.AIGenerated,
                    AnomalyPropertyNames = string.IsNullOrEmpty(queryModel.AnomalyPropertyNames) ? new List<string>() : queryModel.AnomalyPropertyNames.Split(','),
                    MaxAnomalyDataPoints = queryModel.MaxAnomalyDataPoints,
                    SaveAnomalyDataIntervalSec = queryModel.SaveAnomalyDataIntervalSec,
                    LastAnomalyCaptureTime = queryModel.LastAnomalyCaptureTime,
                    AnomalyDetectionEnabled = queryModel.AnomalyDetectionEnabled,
                    Where = string.IsNullOrEmpty(queryModel.WhereClause) ? null : JsonConvert.DeserializeObject<WhereStatement>(queryModel.WhereClause),
                    IconShape = queryModel.IconShape,
                    IconColor = queryModel.IconColor,
                    IconUrl = queryModel.IconUrl,
                    IconName = queryModel.IconName,
                    IsRunning = queryModel.IsRunning,
                    AnomalyPrompt = queryModel.AnomalyPrompt
                };

                yield return querySpec;
            }
        }


        /// <summary>
        /// Checks is the module has the adequate property (Id) to be used for the QueryService
        /// </summary>
        /// <param name="userName">The username of the requester</param>
        /// <param name="externalDeploymentKey">The key the deployment is identified by</param>
        /// <param name="moduleName">Module's unique name</param>
        /// <returns>List of errors if module doesn't have 'Id'; empty otherwise</returns>
        public async Task<IEnumerable<string>> IsModuleQueryable(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName)
        {
            var errors = new List<string>();

            DataLayer.EfClasses.Deployment deployment = GetDeploymentWithQueryEntities(userName, externalDeploymentKey);

            var properties = await _moduleSchemaService.GetPropertiesAsync(deployment, moduleName);
            if (!properties.ContainsKey("Id"))
            {
                errors.Add($"A module needs to have a property named 'Id' to be queryable.");
            }

            return errors;


        }
    }
}
