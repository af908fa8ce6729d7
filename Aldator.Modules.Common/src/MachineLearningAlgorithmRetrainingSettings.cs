/*
 * The retraining settings of one machine learning algorithm of a digital twin model, kept in the
 * grid (Constants.MachineLearningRetrainingSettingsNamespace) under MachineLearningTrainedAlgorithmInfo.GetStoreKey.
 */
namespace Aldator.Modules.Common;

public class MachineLearningAlgorithmRetrainingSettings
{
    public string DigitalTwinModelName { get; set; }

    public string AlgorithmReferenceName { get; set; }

    public BinaryClassificationAlgorithm AlgorithmType { get; set; }

    public RetrainingLevel AutoRetrainingLevel { get; set; }

    public int MinimumTimeBetweenRetrainingsInMinutes { get; set; }

    public int MinimumNumberOfDataPointsForRetraining { get; set; }

    public int MaximumNumberOfDataPointsToHold { get; set; }

    public DateTime TimeOfLastUpdate { get; set; }

    /// <summary>
    /// Whether the algorithm can be retrained from the gathered data: every trainer can, but a
    /// TensorFlow model, which is trained outside.
    /// </summary>
    public static bool SupportsAutomatedRetraining(BinaryClassificationAlgorithm algorithmType)
        => algorithmType != BinaryClassificationAlgorithm.TensorFlow;
}
