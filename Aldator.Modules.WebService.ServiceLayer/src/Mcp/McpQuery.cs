/*
 * Defines a row query over a model's instances: the properties to return in order, a row cap, and
 * a filter. Each result row lists its values as strings in the same order as PropertyNames.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Mcp;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

[Description("This object defines the parameters of a query, including which model and what properties to include in the results (by default not all properties of every instance is returned).")]
public class McpQuery
{
    /// <summary>
    /// With default settings, RequiredAttribute rejects null, empty and whitespace-only strings.
    /// </summary>
    [Description("The name of the model to query instances for.")]
    [Required]
    public string ModelName { get; set; }

    /// <summary>
    /// For a non-string member, RequiredAttribute only rejects null. An empty collection therefore
    /// passes this check, and rejecting it is left to the server.
    /// </summary>
    [Description("Required: To limit the amount of data returned, queries only return property values for the set of properties that this collection defines. The order matters, as the results will just be the values associated with these properties. Each query result item (corresponding to one instance) will return string representations of the values in that same order. If this is empty or null, the server will reject the query regarding of other parameters.")]
    [Required]
    public IEnumerable<string> PropertyNames { get; set; }

    /// <summary>
    /// No range attribute applies, so an omitted value binds as 0, outside the stated range of 1 to
    /// 1000.
    /// </summary>
    [Description("The maximum number of query results. Acceptable values are any integer number between 1 and 1000.")]
    public int RowLimit { get; set; }

    /// <summary>
    /// Defaults to an empty WhereStatement, so an omitted filter is never null.
    /// </summary>
    [Description("A WhereStatement is a way to define one or more clauses to filter instances. It is presented as a list of WherePredicate objects. Each WherePredicate is expressed as a list of WhereClause objects and a boolean operator. This is the core of a query.")]
    public WhereStatement Where { get; set; } = new();
}
