/*
 * Publishes digital twin operations as Model Context Protocol tools. The McpServerToolType and
 * McpServerTool attributes let the SDK discover each public method, and the Description texts are
 * what an AI client reads to choose a tool and fill its arguments. WhatAreDigitalTwins returns
 * fixed text. Every other tool is a one-line pass-through to IMcpService that awaits the call
 * where it is asynchronous and returns its McpToolResponse unchanged. The descriptions suggest
 * calling ListDigitalTwins first, then describing a twin and its models before sampling, querying,
 * charting or aggregating instances. Nothing in this class enforces that order or keeps state
 * between calls.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata;
using Aldator.Modules.WebService.ServiceLayer.Mcp;
using Aldator.Modules.WebService.ServiceLayer.Query;
using System.ComponentModel;
using System.Text.Json;

namespace Aldator.Modules.WebService.Api.MCP
{
    /// <summary>
    /// Processes MCP tools.
    /// </summary>
    /// <remarks>
    /// Creates a new instance of <see cref="McpTools"/>.
    /// </remarks>
    /// <param name="mcpService">The service to call based on tool call results.</param>
    [McpServerToolType]
    [Authorize]
    public class McpTools(IMcpService mcpService, IConfiguration configuration, ILogger<McpTools> logger)
    {
        /// <summary>
        /// Describes what AldaTor Digital Twins are.
        /// </summary>
        /// <returns></returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("Describes what AldaTor Digital Twins are.")]
        public virtual McpToolResponse<string> WhatAreDigitalTwins()
        {
            // The text is built here with IsError set to false. No service is called and no state
            // is read, so repeated calls return identical output, which matches the ReadOnly and
            // Idempotent hints on this tool.
            return new McpToolResponse<string>
            {
                IsError = false,
                Data = @"AldaTor Digital Twins are used to build applications that simultaneously track telemetry from many thousands or even millions of data sources in real time to identify issues and opportunities and provide highly targeted feedback. Time-driven simulations with large numbers of interacting entities can also be run.The goal of AldaTor Digital Twins is to allow application developers to easily construct a digital twin of a large live system with thousands or even millions of components for real-time analytics or simulation. Examples of live systems include IoT, vehicle fleets, rail networks, power grids, ports, logistics networks, security systems, data center and telecommunication infrastructures, manufacturing, disaster response scenarios, military deployments, and many more. All of these examples have large numbers of devices or other data sources that generate telemetry streams that need to be analyzed in real time or modeled in simulation.AldaTor’s software APIs enable developers to create digital twin object models which embody application-specific algorithms and state information. These models describe either real-time analytics or simulation behaviors for entities of interest. A digital twin of a live system typically uses multiple digital twin object models (often just called digital twin models), one for each type of device or data source. Once deployed to the AldaTor Digital Twins™ in-memory computing platform, they provide the blueprint for creating digital twin objects (also called instances) that track the state of specific entities within a live or simulated system. These objects together comprise the “digital twin” of a physical system.

Applications typically define multiple models to represent different types of entities within the digital twin. For example, a digital twin of a data center might define separate models for routers, switches, and servers. These models provide the templates for creating digital twin objects for all of the actual devices within the data center. When performing real-time analytics, each object receives telemetry from its corresponding real-world device and maintains state information about the device."
            };
        }

        /// <summary>
        /// Retrieves the names and descriptions of all available digital twins.
        /// </summary>
        /// <returns></returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("This is the main starting point for the tools. It retrieves the names and descriptions of all available digital twins.")]
        public virtual async Task<McpToolResponse<IEnumerable<DigitalTwinMetadataDTO>>> ListDigitalTwins()
        {
            // The service's response, including its IsError flag and data, goes to the MCP client
            // unchanged. This wrapper adds no filtering, paging or error handling.
            var result = await mcpService.ListDigitalTwins();
            // None of the tools here catch exceptions, so anything the service throws propagates
            // to the MCP server's tool dispatch instead of becoming a response with IsError set.
            return result;
        }

        /// <summary>
        /// Retrieves the description of a digital twin and the list of object models that it includes. 
        /// </summary>
        /// <param name="modelName">The name of the Digital Twin to describe.</param>
        /// <returns>An <see cref="McpToolResponse<DigitalTwinMetadataDTO>"/> object containing the result.</returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("Retrieves the description of a digital twin and the list of object models that it includes.")]
        public virtual async Task<McpToolResponse<DigitalTwinMetadataDTO>> DescribeDigitalTwin([Description("The name of the Digital Twin to describe.")] string modelName)
        {
            // Despite its name, modelName here holds the digital twin's name, as its parameter
            // description says, and not an object model name. It is forwarded with no null or
            // blank check, so the service decides how an unknown name is reported.
            var result = await mcpService.GetDigitalTwinDescription(modelName);
            return result;
        }

        /// <summary>
        /// Retrieves the list of properties (and their associated data types) that constitute the schema of a given object model.
        /// </summary>
        /// <param name="modelName">The name of the object model to retrieve the schema for.</param>
        /// <returns>An <see cref="McpToolResponse<ModuleAiMetadata>"/> object containing the result.</returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("Retrieves the list of properties (and their associated data types) that constitute the schema of a given object model.")]
        public virtual McpToolResponse<Aldator.Modules.Common.ModuleAiMetadata> DescribeModel([Description("The name of the object model to retrieve the schema for.")] string modelName)
        {
            // This is the only synchronous call to the service. GetObjectModelDescription returns
            // the response directly, so there is nothing to await and the tool itself is not
            // async.
            McpToolResponse<Aldator.Modules.Common.ModuleAiMetadata> result = mcpService.GetObjectModelDescription(modelName);
            return result;
        }

        /// <summary>
        /// Retrieves a digital twin instance by object model name and instance ID as a JSON-serialized list of properties and values.
        /// </summary>
        /// <param name="modelName">The model for the instance to fetch.</param>
        /// <param name="instanceId">The identifier for the instance to fetch.</param>
        /// <returns>
        /// A <see cref="McpToolResponse<object>"/> object containing the result.
        /// </returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("Retrieves a digital twin instance by object model name and instance ID as a JSON-serialized list of properties and values.")]
        public async Task<McpToolResponse<JsonElement>> GetInstanceAsync([Description("The name of the object model.")] string modelName, [Description("The unique identifier of the digital twin instance.")] string instanceId)
        {
            // Unlike the other tools, this method is not virtual, so a subclass cannot override
            // it. The instance comes back as a JsonElement, which leaves its shape to the model's
            // properties instead of a fixed C# type.
            var result = await mcpService.GetInstanceAsync(modelName, instanceId);
            return result;
        }

        /// <summary>
        /// Retrieves a collection of sample instances of the given object model as a collection of 10 or fewer random JSON-serialized instances.
        /// </summary>
        /// <param name="modelName">The name of the object model</param>
        /// <returns>
        /// A <see cref="McpToolResponse<IEnumerable<JsonElement>>"/> object containing the result. 
        /// </returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("Retrieves a collection of sample instances of the given object model as a collection of 10 or fewer random JSON-serialized instances.")]
        public virtual async Task<McpToolResponse<IEnumerable<JsonElement>>> GetSampleInstances([Description("The name of the object model")] string modelName)
        {
            // The limit of 10 random instances stated in the description is not enforced in this
            // method. The count and the selection come entirely from GetSampleInstancesAsync.
            var result = await mcpService.GetSampleInstancesAsync(modelName);
            return result;
        }

        /// <summary>
        /// Executes a query to retrieve digital twin instances matching filtering conditions provided in a query specification object. The number of results is capped at 100.
        /// </summary>
        /// <param name="query">The query specification containing the properties, filters, and <see cref="QueryResultType"/>.</param>
        /// <returns>
        /// A <see cref="McpToolResponse<IEnumerable<QueryResultItem>>"/> object containing the result.
        /// </returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = true, Idempotent = true, Destructive = false), Description("Executes a query to retrieve digital twin instances matching filtering conditions provided in a query specification object. The number of results is capped at 100.")]
        public virtual async Task<McpToolResponse<IEnumerable<QueryResultItem>>> QueryInstances([Description("The query specification, including the model name, the filters and conditions on specified properties of instances to query.")] McpQuery query)
        {
            // Likewise, the cap of 100 results stated to clients is not applied here. The McpQuery
            // that the client builds from the description text is handed to QueryInstancesAsync as
            // it is.
            var result = await mcpService.QueryInstancesAsync(query);
            return result;
        }

        /// <summary>
        /// Produce a chart by executing a parallel data aggregation query on a specific property of a model (StateField), grouped by a property of the model. Several chart types are available (pie, line, column or bar).
        /// </summary>
        /// <param name="query">The query specification including the model name, the field to aggregate and the params needed to create the chart. Information about the filters and conditions of the given properties is also needed and will generate the final query made to the digital twins to generate the chart.</param>
        /// <returns>
        /// An <see cref="McpToolResponse<object>"/> object containing the result.
        /// </returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = false, Idempotent = false, Destructive = false), Description("Produce a chart by executing a parallel data aggregation query on a specific property of a model (StateField), grouped by a property of the model. Several chart types are available (pie, line, column or bar).")]
        public virtual async Task<McpToolResponse<object>> CreateChart([Description("The chart specification, including the model name, the filters and conditions on specified properties of instances to query.")] McpChartSpec query)
        {
            // This tool is marked ReadOnly false and Idempotent false, unlike the query tools,
            // which tells clients that a repeated call may not give the same result. The chart is
            // produced by the service and returned as an untyped object.
            var result = await mcpService.CreateChart(query);
            return result;
        }

        /// <summary>
        /// Execute parallel data aggregation (using a MapReduce algorithm) on a specific property of a model (StateField), grouped by another property of the model. Parallel Aggregation means an extremely efficient query of data.
        /// </summary>
        /// <param name="query">Filters, Conditions, and Annotations to apply in the aggregation query.</param>
        /// <returns>The aggregated data.</returns>
        [McpServerTool(UseStructuredContent = true, ReadOnly = false, Idempotent = false, Destructive = false), Description("Execute parallel data aggregation (using a MapReduce algorithm) on a specific property of a model (StateField), grouped by another property of the model. Parallel Aggregation means an extremely efficient query of data.")]
        public virtual async Task<McpToolResponse<McpAggregatedData>> GetAggregatedData([Description("The specification for the data aggregation, including the model name, the filters and conditions on specified properties, as well as aggregation parameters.")] McpAggregatedQuery query)
        {
            // This tool shares the non-read-only, non-idempotent hints of CreateChart. The
            // aggregation, including its grouping and filtering, happens in GetAggregatedData and
            // comes back as McpAggregatedData.
            var result = await mcpService.GetAggregatedData(query);
            return result;
        }
    }
}
