using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

/// <summary>
/// Represents an AI-detected anomaly for a widget/group within a computed state chart.
/// </summary>
public class AiWidgetAnomaly
{
    /// <summary>The chart group (series name) in which the anomaly was detected.</summary>
    [JsonPropertyName("groupName")]
    public string? GroupName { get; set; }

    /// <summary>One-line human-readable description of the anomaly.</summary>
    [JsonPropertyName("shortDescription")]
    public string? ShortDescription { get; set; }

    /// <summary>ISO timestamp at which the anomaly occurred.</summary>
    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; set; }

    /// <summary>
    /// Type of anomaly: "spike" or "dip". Based on comparing the datapoint to its group mean.
    /// </summary>
    [JsonPropertyName("anomalyType")]
    public string? AnomalyType { get; set; }

    /// <summary>
    /// The group mean value, if available.
    /// </summary>
    [JsonPropertyName("groupMean")]
    public double? GroupMean { get; set; }

    /// <summary>
    /// The percent difference between the datapoint value and the group mean. For dips, this should be a negative value. For spikes, this should be a positive value.
    /// </summary>
    [JsonPropertyName("percentChange")]
    public double? PercentChange { get; set; }
}

/// <summary>
/// Represents an AI-detected anomaly for a specific property column of a digital twin
/// within a custom query result.
/// </summary>
public class AiQueryAnomaly
{
    /// <summary>The ID of the digital twin in which the anomaly was detected.</summary>
    [JsonPropertyName("itemId")]
    public string? ItemId { get; set; }

    /// <summary>The property value (column name) in which the anomaly was detected.</summary>
    [JsonPropertyName("property")]
    public string? Property { get; set; }

    /// <summary>One-line human-readable description of the anomaly.</summary>
    [JsonPropertyName("shortDescription")]
    public string? ShortDescription { get; set; }

    /// <summary>ISO timestamp at which the anomaly occurred.</summary>
    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; set; }

    /// <summary>
    /// Type of anomaly: "spike" or "dip". Based on comparing the datapoint to its group mean.
    /// </summary>
    [JsonPropertyName("anomalyType")]
    public string? AnomalyType { get; set; }

    /// <summary>
    /// The percent difference between the datapoint value and the history mean. For dips, this should be a negative value. For spikes, this should be a positive value.
    /// </summary>
    [JsonPropertyName("percentChange")]
    public double? PercentChange { get; set; } = 0.0;
}

/// <summary>
/// The anomaly analysis result for a computed state chart (widget group/chart series) from the AI.
/// </summary>
public class AiWidgetAnomalyResponse
{
    /// <summary>All anomalies the AI detected within the requested chart data.</summary>
    [JsonPropertyName("detectedAnomalies")]
    public IEnumerable<AiWidgetAnomaly>? DetectedAnomalies { get; set; }

    /// <summary>
    /// Indicates whether the selected module has a custom anomaly prompt defined.
    /// </summary>
    [JsonPropertyName("hasAnomalyPrompt")] public bool HasAnomalyPrompt { get; set; }

    /// <summary>The digital twin model name the chart was built from.</summary>
    [JsonPropertyName("moduleName")]
    public string ModuleName { get; set; } = "";

    /// <summary>The digital twin state field that backs the computed state (e.g. "Speed").</summary>
    [JsonPropertyName("stateField")]
    public string StateField { get; set; } = "";
}

/// <summary>
/// The anomaly analysis result for a query chart (property series across twin instances) from the AI.
/// </summary>
public class AiQueryAnomalyResponse
{
    /// <summary>All anomalies the AI detected within the requested chart data.</summary>
    [JsonPropertyName("detectedAnomalies")]
    public IEnumerable<AiQueryAnomaly>? DetectedAnomalies { get; set; }
    
    /// <summary>
    /// Indicates whether the selected module has a custom anomaly prompt defined.
    /// </summary>
    [JsonPropertyName("hasAnomalyPrompt")] public bool HasAnomalyPrompt { get; set; }

    /// <summary>The digital twin model the query was run against.</summary>
    [JsonPropertyName("moduleName")]
    public string ModuleName { get; set; } = "";
}
