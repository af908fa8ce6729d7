/*
 * Reads, creates, updates and deletes binary shared data objects, grouped by model name within a
 * deployment. The deployment is addressed by organization and deployment external ID strings
 * rather than by an ExternalDeploymentKey, and object contents travel as byte arrays.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.SharedData;

public interface ISharedDataService
{
    Task<List<SharedDataMetadataForNamespace>> GetAllSharedDataObjectMetadata(string userName, string orgExtId,
        string deploymentExtId);

    Task<byte[]> GetSharedDataObject(string userName, string orgExtId, string deploymentExtId, string modelName,
        string objectName);

    Task<List<SharedDataObjectWithName>> GetSharedDataObjectsForNamespace(string userName, string orgExtId,
        string deploymentExtId, string modelName);

    /// <summary>
    /// Deletion works at three levels: one object, every object for a model, or every object in the
    /// deployment.
    /// </summary>
    Task DeleteSharedDataObject(string userName, string orgExtId, string deploymentExtId, string modelName,
        string objectName);

    Task DeleteSharedDataObjectsForModel(string userName, string orgExtId, string deploymentExtId, string modelName);

    Task DeleteAllSharedDataObjects(string userName, string orgExtId, string deploymentExtId);

    Task CreateSharedDataObject(string userName, string orgExtId, string deploymentExtId, string modelName,
        string objectName, byte[] objectData);


    Task UpdateSharedDataObjectJSON(string userName, string orgExtId, string deploymentExtId, string modelName,
        string objectName, byte[] objectData);


    /// <summary>
    /// InvalidateCache is synchronous and takes no user name.
    /// </summary>
    void InvalidateCache(string orgExtId, string deploymentExtId, string modelName);
}
