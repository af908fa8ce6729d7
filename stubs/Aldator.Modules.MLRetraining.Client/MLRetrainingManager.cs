/*
 * Stand-in for the maker's ML retraining client (Aldator.Modules.MLRetraining.Client). A model's
 * running workers would reload a replaced algorithm on this request; those workers are not part of
 * this build, so the request is only logged.
 */
using Aldator.Client;
using Microsoft.Extensions.Logging;

namespace Aldator.Modules.MLRetraining.Client;

public static class MLRetrainingManager
{
    /// <summary>
    /// Asks the model's workers to reload the named algorithms from the store.
    /// </summary>
    public static void SendMachineLearningAlgorithmReloadRequest(GridConnection conn, string modelName, List<string> algorithmReferenceNames, ILogger logger)
    {
        logger?.LogInformation($"Reload of algorithm(s) {string.Join(", ", algorithmReferenceNames)} requested for model {modelName}.");
    }
}
