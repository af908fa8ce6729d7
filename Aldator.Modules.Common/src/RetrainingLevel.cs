/*
 * Sets how far a model is retrained, and is written to JSON by member name rather than by number.
 */
using System.Text.Json.Serialization;

namespace Aldator.Modules.Common;


/// <summary>
/// Since JSON holds the names, renaming a member breaks reading JSON written with the old name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RetrainingLevel
{
    NoRetraining,
    DataGatheringOnly,
    AutomatedRetraining
}
