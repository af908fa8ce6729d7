/*
 * Declares per-deployment machine learning operations, each addressed by user id, external
 * deployment key and model name. All but one also take an algorithm reference name. The operations
 * cover exporting new training data as CSV, counting and deleting it, getting, replacing or
 * deleting the trained algorithm, and removing all ML data and settings for a model.
 */
namespace Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;

public interface IContinuousMachineLearningDataService
{
    Task<string> GetNewTrainingDataAsCsvFileAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName);
    Task DeleteTrainingDataAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName,
        string algorithmReferenceName);
    Task<int> GetNewTrainingDatapointsCountAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName);
    /// <summary>
    /// The caller owns and must dispose the returned stream.
    /// </summary>
    Task<Stream> GetCurrentAlgorithmFromStoreAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName);
    /// <summary>
    /// Replaces the stored algorithm with the stream's contents and requests a reload of that
    /// algorithm.
    /// </summary>
    Task UpdateAlgorithmToStoreAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName, Stream ms);
    
    Task DeleteCurrentAlgorithmFromStoreAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName,
        string algorithmReferenceName);

    Task RemoveAllMlDataAndSettingsForModelAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName);
}
