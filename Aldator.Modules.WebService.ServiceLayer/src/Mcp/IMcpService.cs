/*
 * Defines the tool operations an AI assistant can call to list digital twins and object models,
 * read schemas and instances, run queries and aggregations, and build charts. Every operation
 * wraps its payload in McpToolResponse. McpErrorType names the error categories.
 */
using Aldator.Modules.Common;
using Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata;
using Aldator.Modules.WebService.ServiceLayer.Query;

namespace Aldator.Modules.WebService.ServiceLayer.Mcp;

/// <summary>
/// Model listing, model description and schema calls are synchronous. The twin, instance, query,
/// chart and aggregation calls return tasks, so only those need awaiting.
/// </summary>
public interface IMcpService
{
    // Digital Twin listing
    Task<McpToolResponse<IEnumerable<DigitalTwinMetadataDTO>>> ListDigitalTwins();

    // Digital Twin instance info
    Task<McpToolResponse<DigitalTwinMetadataDTO>> GetDigitalTwinDescription(string digitalTwinName);

    // All Object Models in Digital Twin
    McpToolResponse<IEnumerable<string>> ListAllObjectModels();

    // Model Details
    McpToolResponse<ModuleAiMetadata> GetObjectModelDescription(string modelName);

    // Model Schema
    McpToolResponse<Dictionary<string, string>> GetObjectModelSchema(string modelName);

    // Query specific instance
    Task<McpToolResponse<System.Text.Json.JsonElement>> GetInstanceAsync(string modelName, string instanceId);

    // Query sample instances
    Task<McpToolResponse<IEnumerable<System.Text.Json.JsonElement>>>
        GetSampleInstancesAsync(string modelName);

    // Query data
    Task<McpToolResponse<IEnumerable<QueryResultItem>>> QueryInstancesAsync(McpQuery mcpQuery);

    // Create a chart given instances
    Task<McpToolResponse<object>> CreateChart(McpChartSpec mcpChart);

    // For aggregations
    Task<McpToolResponse<McpAggregatedData>> GetAggregatedData(McpAggregatedQuery spec);
}

public enum McpErrorType
{
    /// <summary>
    /// As the first member it has the value zero, so a default McpErrorType reads as no error
    /// detected.
    /// </summary>
    NoErrorDetected,
    Unspecified,
    InvalidQuery,
    ModelNotFound,
    SchemaNotFound,
    InstanceNotFound,
    SydavanServerError
}
