using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;

/// <summary>
/// Keeps the retraining settings of the machine learning algorithms of a deployment in the grid.
/// </summary>
public interface IContinuousMachineLearningSettingsService : IDeploymentCrudService<MachineLearningAlgorithmRetrainingSettings>
{
}
