/*
 * Serializable enum of three retraining levels, numbered 0 to 2 in order.
 */
namespace Aldator.Modules.Common;

[Serializable()]
public enum RetrainingLevel
{
    NoRetraining,
    DataGatheringOnly,
    AutomatedRetraining
}
