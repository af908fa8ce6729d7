/*
 * Converts aggregated grid results into a flat shape for the assistant. Each point keeps its
 * timestamp and becomes a group-to-value dictionary. The Description texts say what each type and
 * field means.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Mcp;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

[Description("This is the result of a parallel data aggregation (using MapReduce algorithm). The data consists in a list of data points of type McpAggregatedDatum, each including a timestamp and values.")]
public class McpAggregatedData
{
    [Description("The list of data points.")]
    [Required]
    [DataMember(Name = "data")]
    public List<McpAggregatedDatum> Data { get; set; } = [];
    /// <summary>
    /// Leaves Data as the empty list from its initializer.
    /// </summary>
    public McpAggregatedData() { }

    public McpAggregatedData(
        IEnumerable<Aldator.Modules.WebService.DataLayer.GridModels.WidgetDatum> datapoints)
    {
        // Output order follows the input sequence, and an empty input gives an empty Data list.
        foreach (var datapoint in datapoints)
        {
            var values = new Dictionary<string, decimal>();
            foreach (var value in datapoint.Values)
            {
                // Dictionary.Add throws if two values in one datapoint share a Group or a Group is
                // null. For example, groups "East"=4 and "West"=7 give {"East":4,"West":7}.
                values.Add(value.Group, value.Value);
            }
            // The timestamp is copied unchanged; no unit conversion happens here.
            Data.Add(new McpAggregatedDatum()
            {
                Timestamp = datapoint.Timestamp,
                Values = values
            });
        }
    }
}

[Description("An McpAggregatedDatum consists of a timestamp and a series of values, organized by group/bucket. ")]
public class McpAggregatedDatum
{
    [Description("Server time (in Unix epoch format) the data was last calculated.")]
    [Required]
    [DataMember(Name = "timestamp")]
    public long Timestamp { get; set; }

    [Description("The dictionary of key-value pairs representing aggregated data. Each key-value pair: the bucket/group is the key, and the associated value as the name for this data point.")]
    [Required]
    [DataMember(Name = "values")]
    public Dictionary<string, decimal> Values { get; set; }
}
