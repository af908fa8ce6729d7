/*
 * Defines the JSON shapes for compact historical series. Chart data is a named list of groups,
 * each holding timestamp/value pairs. Query data is a list of twin instances, each mapping a
 * property name to its own timestamp/value series. The one-letter JSON names "t" and "v" keep the
 * serialized payload small. Chart values are decimal while query values are double.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class OptimizedHistoricalChartData
{
    [Required, JsonPropertyName("name")]
    public string Name { get; set; } = null!;

    [JsonPropertyName("modelName")]
    public string? ModelName { get; set; }

    [JsonPropertyName("stateField")]
    public string? StateField { get; set; }

    /// <summary>
    /// Starts as an empty list, so a serialized chart with no groups writes an empty "data" array
    /// rather than null.
    /// </summary>
    [Required, JsonPropertyName("data")]
    public List<OptimizedChartHistoricalDatum> Data { get; set; } = new();
}

public class OptimizedChartHistoricalDatum
{
    [Required, JsonPropertyName("group")]
    public string? Group { get; set; }

    [Required, JsonPropertyName("values")]
    public List<OptimizedChartHistoricalDatumValue>? Values { get; set; }
}

public class OptimizedChartHistoricalDatumValue
{
    [Required, JsonPropertyName("t")]
    public long Timestamp { get; set; }

    [Required, JsonPropertyName("v")]
    public decimal Value { get; set; }
}

public class OptimizedHistoricalQueryData
{
    [JsonPropertyName("modelName")]
    public string? ModelName { get; set; }
    [JsonPropertyName("queryName")]
    public string? QueryName { get; set; }
    
    [JsonPropertyName("items")]
    public List<OptimizedHistoricalQueryDataItem> Items { get; set; } = new();
}

public class OptimizedHistoricalQueryDataItem
{
    [JsonPropertyName("id")]
    public string? InstanceId { get; set; }
    /// <summary>
    /// Keyed by property (column) name; each entry is a separate timestamp/value series for that
    /// property on this instance.
    /// </summary>
    [JsonPropertyName("values")]
    public Dictionary<string, IEnumerable<OptimizedQueryHistoricalDataValues>>? Values { get; set; }
}

public class OptimizedQueryHistoricalDataValues
{
    [JsonPropertyName("t")]
    public long Timestamp { get; set; }
    [JsonPropertyName("v")]
    public double Value { get; set; }
}
