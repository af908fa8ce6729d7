/*
 * Serializable enum of binary classification algorithms; members take implicit values from zero,
 * so inserting or reordering members changes their numbers.
 */
namespace Aldator.Modules.Common;

[Serializable()]
public enum BinaryClassificationAlgorithm
{
    AveragedPerceptron,
    FastForest,
    FastTree,
    LbfgsLogisticRegression,
    LightGbm,
    LinearSvm,
    SdcaLogisticRegression,
    SgdCalibrated,
    SymbolicSgdLogisticRegression,
    FieldAwareFactorizationMachine,
    TensorFlow
}
