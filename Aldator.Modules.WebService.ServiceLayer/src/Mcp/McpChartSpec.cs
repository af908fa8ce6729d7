/*
 * Describes a chart for the assistant to create: a named chart of a given display type over an
 * aggregation. The aggregation is the same model, state field, function, group-by field and filter
 * that McpAggregatedQuery carries.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Mcp;

using System.ComponentModel;
using Aldator.Modules.WebService.DataLayer.EfClasses;

[Description("Specification for a Chart. This includes filters, grouped by options, aggregation operator, etc.")]
public class McpChartSpec
{
    /// <summary>
    /// Name uniqueness is not checked in this class; nothing here enforces it.
    /// </summary>
    [Description("Chart name. All charts must have a unique name.")]
    public string ChartName { get; set; }

    [Description("Name of the model to aggregate and analyze data within.")]
    public string ModelName { get; set; }

    /// <summary>
    /// ChartType is a free string, so the listed chart types are not enforced here; any spelling
    /// binds.
    /// </summary>
    [Description("Display type of the chart data. One of: pie, bar, line, column, or area.")]
    public string ChartType { get; set; }

    [Description("Name of the field in the Module state object to aggregate and analyze.")]
    public string StateField { get; set; }

    [Description("Type of aggregation to perform on the stateField within the module. One of: Min, Max, Average, Count, or Sum.")]
    public AggregateFunctionType AggregateFunctionType { get; set; }

    [Description("Name of the field in the state object to use when grouping values together for aggregation.")]
    public string GroupByField { get; set; }

    /// <summary>
    /// Where has no initializer and stays null if omitted.
    /// </summary>
    [Description("The WhereStatement to filter the instances used for aggregation and analysis. It cannot be null but can be an empty list.")]
    public WhereStatement Where { get; set; }
}
