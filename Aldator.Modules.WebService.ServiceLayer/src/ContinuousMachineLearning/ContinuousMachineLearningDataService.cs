/*
 * Serves continuous machine learning operations for one deployment. Each method first resolves the
 * deployment entity from the user id and external key, using a new DeploymentService on the shared
 * DataContext. It then passes the deployment's connection string to AnomalyDetectionManager or
 * RetrainingDataManager, which do the actual work. No state is kept between calls other than the
 * context and the logger.
 */
using Microsoft.Extensions.Logging;
using Aldator.Modules.Common;
using Aldator.Modules.MachineLearning;
using Aldator.Modules.MLRetraining.Client;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;

public class ContinuousMachineLearningDataService : IContinuousMachineLearningDataService
{
    private DataContext _context;
    private ILogger _logger;

    public ContinuousMachineLearningDataService(DataContext context, ILogger<ContinuousMachineLearningDataService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<string> GetNewTrainingDataAsCsvFileAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName)
    {
        DeploymentService deploymentService = new DeploymentService(_context);

        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        // The manager is built for one model/algorithm pair and exports the newly collected
        // training data as CSV text.
        var aiManager = new AnomalyDetectionManager(modelName, algorithmReferenceName, deployment.AldatorConnectionString, _logger);
        return await aiManager.GetNewTrainingDataAsCsvFileAsync();
    }

    public async Task<int> GetNewTrainingDatapointsCountAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName)
    {
        DeploymentService deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        // Training data counting and deletion go through RetrainingDataManager, while algorithm
        // files go through AnomalyDetectionManager.
        var retrainingDataManager = new RetrainingDataManager(deployment.AldatorConnectionString, _logger);
        return await retrainingDataManager.GetDatapointsCountAsync(modelName, algorithmReferenceName);
    }

    public async Task<Stream> GetCurrentAlgorithmFromStoreAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName,
        string algorithmReferenceName)
    {
        DeploymentService deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        var aiManager = new AnomalyDetectionManager(modelName, algorithmReferenceName, deployment.AldatorConnectionString, _logger);
        // The returned stream belongs to the caller. DbSynchronizationManager, for example,
        // disposes it with a using declaration.
        return await aiManager.GetAlgorithmFromStoreAsync();
    }

    public async Task DeleteTrainingDataAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName)
    {
        var deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        var retrainingDataManager = new RetrainingDataManager(deployment.AldatorConnectionString, _logger);
        // Clears the stored retraining data for this model/algorithm pair only.
        await retrainingDataManager.ClearDataAsync(modelName, algorithmReferenceName);
    }

    public async Task DeleteCurrentAlgorithmFromStoreAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName, string algorithmReferenceName)
    {
        var deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        var aiManager = new AnomalyDetectionManager(modelName, algorithmReferenceName, deployment.AldatorConnectionString, _logger);
        await aiManager.DeleteAlgorithmAsync();
    }

    /// <summary>
    /// Writes the new algorithm to the store first and then asks the grid to reload it. If the
    /// reload request fails, the error is logged and not rethrown. The stored file therefore stays
    /// updated even when the running instance does not pick it up. The method contains no await, so
    /// all of its work runs synchronously.
    /// </summary>
    public async Task UpdateAlgorithmToStoreAsync(string userId,
        ExternalDeploymentKey deploymentKey,
        string modelName,
        string algorithmReferenceName,
        Stream ms)
    {
        var deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        var connectionString = deployment.AldatorConnectionString;
        // This store call receives the model name and the stream, but not algorithmReferenceName.
        AnomalyDetectionManager.AddCodeBasedAlgorithmFileAndMetadataToStore(modelName, connectionString, ms, _logger);
        // Opens a grid connection with the same connection string, used only to send the reload
        // request.
        var gridConnection = Client.GridConnection.Connect(connectionString);
        try
        {
            // The list holds a single reference name, so only this algorithm is asked to reload.
            MLRetrainingManager.SendMachineLearningAlgorithmReloadRequest(gridConnection, modelName, new List<string>() { algorithmReferenceName }, _logger);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the stack trace is dropped.
            _logger.LogError($"Unable to reload algorithm: {ex.Message}");
        }
    }

    public async Task RemoveAllMlDataAndSettingsForModelAsync(string userId, ExternalDeploymentKey deploymentKey, string modelName)
    {
        DeploymentService deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        // Works on the whole model rather than one algorithm, and removes all of its ML data and
        // settings.
        await AnomalyDetectionManager.RemoveAllMlDataAndSettingsForModelAsync(modelName, deployment.AldatorConnectionString);
    }
}
