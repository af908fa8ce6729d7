/*
 * Describes one aggregation request: which model, which state field to aggregate, with which
 * function, grouped by which field, and filtered by a WhereStatement. The class only carries
 * values and has no validation attributes.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Mcp;
using System.ComponentModel;
using Aldator.Modules.WebService.DataLayer.EfClasses;

[Description("Specification for a parallel aggregation of data (using MapReduce algorithm). This includes filters, grouped by options, aggregation operator, etc.")]
public class McpAggregatedQuery
{
    [Description("Name of the model to aggregate and analyze data within.")]
    public string ModelName { get; set; }

    [Description("Name of the field in the Module state object to aggregate and analyze.")]
    public string StateField { get; set; }

    /// <summary>
    /// Being an enum, an omitted value binds to the enum's default member rather than null.
    /// </summary>
    [Description("Type of aggregation to perform on the stateField within the module. One of: Min, Max, Average, Count, or Sum.")]
    public AggregateFunctionType AggregateFunctionType { get; set; }

    [Description("Name of the field in the state object to use when grouping values together for aggregation.")]
    public string GroupByField { get; set; }

    /// <summary>
    /// Unlike McpQuery, Where has no default, so it stays null unless the caller sets it, whatever
    /// the description says.
    /// </summary>
    [Description("The WhereStatement to filter the instances used for aggregation and analysis. It cannot be null but can be an empty list.")]
    public WhereStatement Where { get; set; }
}
