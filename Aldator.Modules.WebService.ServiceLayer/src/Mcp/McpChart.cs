/*
 * Gives the assistant tool a typed chart request. The Description attributes supply the wording
 * for the class and for each property. Each string starts as null through default! and stays null
 * until a caller assigns it.
 */
using System.ComponentModel;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Mcp;

[Description("Specification for a Chart. This includes filters, grouped by options, aggregation opertator, etc.")]
public class McpChart
{
    [Description("Chart name. All charts must have a unique name.")]        
    public string ChartName { get; set; } = default!;
    [Description("Name of the model to aggregate and analyze data within.")]
    public string ModelName { get; set; } = default!;
    /// <summary>
    /// The value is a free string, so the class itself does not limit it to the five listed types.
    /// </summary>
    [Description("Display type of the chart data. One of: pie, bar, line, column, or area.")]
    public string ChartType { get; set; } = default!;
    [Description("Name of the field in the Module state object to aggregate and analyze.")]
    public string StateField { get; set; } = default!;
    [Description("Type of aggregation to perform on the stateField within the module. One of: Min, Max, Average, Count, or Sum.")]
    public AggregateFunctionType AggregateFunctionType { get; set; }
    [Description("Name of the field in the state object to use when grouping values together for aggregation.")]
    public string GroupByField { get; set; } = default!;
    [Description("The WhereStatement to filter the instances used for aggregation and analysis. It cannot be null but can be an empty list.")]
    public WhereStatement Where { get; set; } = default!;
}
