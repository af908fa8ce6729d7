/*
 * Declares query handling for a deployment: one-off queries, continuous queries that can be added,
 * stopped, resumed, deleted and read, query records stored in the database, validation, and
 * datagrid synchronization. Most operations are addressed by user name plus an
 * ExternalDeploymentKey, and some also by organization and deployment names or by a Deployment
 * entity. QueryStatus is a flags enum, so one value can mark a query as saved, as running
 * continuously, or as both.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Query;

public interface IQueryService
{
    Task<QueryResult> Query(string userName, string orgName, string deploymentName, QuerySpec querySpec);
    Task<QueryResult> Query(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec);
    /// <summary>
    /// RunQuery takes only a query name, while Query takes a full QuerySpec.
    /// </summary>
    Task<QueryResult> RunQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    
    /// <summary>
    /// GetContinuousQueryNames exists only in the names form, and GetContinuousQueries only in the
    /// key form.
    /// </summary>
    IEnumerable<string> GetContinuousQueryNames(string userName, string orgName, string deploymentName);
    IEnumerable<QuerySpec> GetContinuousQueries(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task<QueryResult> GetContinuousQueryResults(string userName, string orgName, string deploymentName,
        string queryName);
    Task<QueryResult> GetContinuousQueryResults(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    Task<IEnumerable<QueryResult>> GetAllContinuousQueryResults(string userName,
        ExternalDeploymentKey externalDeploymentKey);

Task DeleteContinuousQuery(string userName, string orgName, string deploymentName, string queryName);
    Task DeleteContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    Task AddContinuousQuery(string userName, string orgName, string deploymentName, QuerySpec querySpec);
    Task AddContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec);
    Task AddContinuousQuery(DataLayer.EfClasses.Deployment deployment, QuerySpec querySpec);

    Task ResumeExistingContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey,
        string queryName);

    Task StopExistingContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    /// <summary>
    /// Both lookups of a single continuous query return a nullable QuerySpec, so callers must
    /// handle null.
    /// </summary>
    QuerySpec? GetContinuousQuery(string userName, string orgName, string deploymentName, string queryName);
    QuerySpec? GetContinuousQuery(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    Task SynchronizeDatagridAsync(string userName, string orgName, string deploymentName);
    Task SynchronizeDatagridAsync(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task SynchronizeDatagridAsync(DataLayer.EfClasses.Deployment deployment);

    /// <summary>
    /// Returns a QuerySpec together with a list of error strings in one tuple.
    /// </summary>
    Task<(QuerySpec ValidQuerySpec, List<string> Errors)> EnsureQueryIsValid(string userName,
        ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec);
    
    /// <summary>
    /// The database methods report their outcome as a bool, unlike the continuous-query methods,
    /// which return a bare Task.
    /// </summary>
    Task<bool> AddQueryToDb(DataLayer.EfClasses.Deployment deployment, QuerySpec querySpec);
    Task<bool> AddQueryToDb(string userName, ExternalDeploymentKey externalDeploymentKey, QuerySpec querySpec);
    Task<bool> UpdateQueryInDb(string userName, ExternalDeploymentKey externalDeploymentKey,
        string queryName, QuerySpec querySpec);

    /// <summary>
    /// Loading from the database is synchronous and may return null.
    /// </summary>
    QuerySpec? LoadQueryFromDb(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    IEnumerable<QuerySpec> GetQueriesFromDb(string userName, ExternalDeploymentKey externalDeploymentKey);
    Task<bool> DeleteQueryFromDb(string userName, ExternalDeploymentKey externalDeploymentKey, string queryName);
    Task DeleteAllQueriesFromDb(string userName, ExternalDeploymentKey externalDeploymentKey);

    IEnumerable<QuerySpec> GetMapQueries(string userName, ExternalDeploymentKey externalDeploymentKey);

    /// <summary>
    /// Returns a sequence of strings for the named module rather than a bool.
    /// </summary>
    Task<IEnumerable<string>> IsModuleQueryable(string userName, ExternalDeploymentKey externalDeploymentKey, string moduleName);
}

/// <summary>
/// Tells us where this query lives - memory, DB, or both
/// </summary>
[Flags]
public enum QueryStatus
{
    /// <summary>
    /// The values are bits: Saved is 1 and ContinuousRunning is 2, so a query that is both saved
    /// and running holds 3, and None (0) means neither.
    /// </summary>
    None = 0,
    /// <summary>
    /// Saved as a record in DB
    /// </summary>
    Saved = 1 << 0,
    /// <summary>
    /// Running as a continuous query
    /// </summary>
    ContinuousRunning = 1 << 1
}
