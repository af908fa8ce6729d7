/*
 * Names a trained machine learning algorithm of a digital twin model in the grid.
 */
namespace Aldator.Modules.Common;

public class MachineLearningTrainedAlgorithmInfo
{
    /// <summary>
    /// The grid key of a model's algorithm, its settings and its data: "model_algorithm".
    /// </summary>
    public static string GetStoreKey(string digitalTwinModelName, string algorithmReferenceName)
        => $"{digitalTwinModelName}_{algorithmReferenceName}";
}
