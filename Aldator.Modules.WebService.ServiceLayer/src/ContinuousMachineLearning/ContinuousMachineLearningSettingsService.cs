/*
 * Provides CRUD for per-deployment retraining settings through the DeploymentCrudService base
 * class. Items live in the retraining-settings namespace and are keyed by model name plus
 * algorithm reference name, the same key DbSynchronizationManager uses to read them.
 */
using Aldator.Modules.Common;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;

public class ContinuousMachineLearningSettingsService : DeploymentCrudService<MachineLearningAlgorithmRetrainingSettings>, IContinuousMachineLearningSettingsService
{
    public ContinuousMachineLearningSettingsService(DeploymentService deploymentService)
        : base(deploymentService)
    {}
    
    protected override string CacheName
    {
        get { return Constants.MachineLearningRetrainingSettingsNamespace; }
    }

    protected override string GetKeyForItem(MachineLearningAlgorithmRetrainingSettings item)
    {
        // A null item throws rather than producing a key.
        if(item is null) throw new ArgumentNullException(nameof(item));
        return MachineLearningTrainedAlgorithmInfo.GetStoreKey(item.DigitalTwinModelName, item.AlgorithmReferenceName);
    }
}
