/*
 * Answers an AI assistant's tool calls over digital-twin data by wrapping every result in an
 * McpToolResponse whose IsError, ErrorType, Messages, Data and DataDescription fields describe the
 * outcome. Every public method first resolves the working deployment through GetDefaultDeployment,
 * which takes the first organization and its first deployment from the EF Core DataContext. When
 * no deployment exists, the method returns an error response at once. Model lists and widgets come
 * from EF Core navigation collections, schemas and descriptions come from grid caches opened with
 * the deployment's connection string, and instances come from per-model services supplied by the
 * injected factory. Queries and aggregations are serialized to UTF-8 JSON and sent to a per-model
 * grid cache as a server invocation with a 20-second timeout, and the returned bytes are parsed
 * back into result types.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Aldator.Modules.WebService.ServiceLayer.DigitalTwinMetadata;
using Aldator.Modules.WebService.ServiceLayer.ModuleInstance;
using Aldator.Modules.WebService.ServiceLayer.ModuleSchema;
using Aldator.Modules.WebService.ServiceLayer.Query;
using Aldator.Modules.WebService.ServiceLayer.Widget;
using System.Text;
using System.Text.Json;

namespace Aldator.Modules.WebService.ServiceLayer.Mcp;

using Deployment = Aldator.Modules.WebService.DataLayer.EfClasses.Deployment;
using WidgetData = Aldator.Modules.WebService.DataLayer.GridModels.WidgetData;
/// <summary>
/// Holds no per-call state in fields: each call looks up the deployment again and builds its
/// response from scratch.
/// </summary>
public class McpService : IMcpService
{
    /// <summary>
    /// EF Core context, used only to find the default deployment and to explicitly load the
    /// organization's Deployments and the deployment's Modules and Widgets navigation collections.
    /// </summary>
    private readonly DataContext _context;

    /// <summary>
    /// Hands out an instance service for a given model name; GetService may return null, which the
    /// instance methods report as an error response.
    /// </summary>
    private readonly IModuleInstanceServiceFactory _twinInstanceServiceFactory;
    private readonly IModuleSchemaService _moduleSchemaService;
    private readonly IWidgetService _widgetService;
    private readonly IDigitalTwinMetadataService _digitalTwinMetadataService;

    public McpService(DataContext dataContext, IModuleInstanceServiceFactory moduleInstanceServiceFactory, IModuleSchemaService moduleSchemaService, IWidgetService widgetService, IDigitalTwinMetadataService digitalTwinMetadataService)
    {
        _context = dataContext;

        _twinInstanceServiceFactory = moduleInstanceServiceFactory;
        _moduleSchemaService = moduleSchemaService;
        _widgetService = widgetService;
        _digitalTwinMetadataService = digitalTwinMetadataService;
    }

    /// <inheritdoc />
    public McpToolResponse<IEnumerable<string>> ListAllObjectModels()
    {
        // Starts as a success; each failure branch below sets IsError, ErrorType and Messages
        // before returning.
        var response = new McpToolResponse<IEnumerable<string>>()
        {
            IsError = false,
            DataDescription = "The collection of names of models that are currently available.",

        };
        var deployment = GetDefaultDeployment();
        // Without a deployment there is nothing to read, so Data stays null and the error is
        // reported as SydavanServerError.
        if (deployment == null)
        {
            response.IsError = true;
            response.ErrorType = McpErrorType.SydavanServerError;
            response.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            response.Data = null;
            return response;
        }
        // Explicitly loads the deployment's Modules so the in-memory filter on the next line sees
        // them; GetDefaultDeployment loads only the organization's Deployments.
        _context.Entry(deployment).Collection(d => d.Modules).Load();
        // Keeps only modules whose ModuleType is Dt. The result is a deferred query over the
        // loaded list, so the Any check below and any later reading of Data each enumerate it
        // again.
        var modelNames = deployment.Modules.Where(m => m.ModuleType == ModuleType.Dt).Select(m => m.Name);
        if (modelNames.Any())
            response.Data = modelNames;
        else
        {
            // When nothing matches, an empty list is returned instead of null, and IsError stays
            // false because an empty model list is not treated as a failure.
            response.Data = new List<string>();
            response.DataDescription="No models were found.";
        }
        return response;
    }

    /// <inheritdoc />
    public McpToolResponse<ModuleAiMetadata> GetObjectModelDescription(string modelName)
    {
        var response = new McpToolResponse<ModuleAiMetadata>()
        {
            IsError = false,
            DataDescription = "The collection of property names and their associated types (as strings) for a given model.",
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            response.IsError = true;
            response.ErrorType = McpErrorType.SydavanServerError;
            response.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            response.Data = null;
            return response;
        }
        // Opens a grid connection from the deployment's connection string on each call; the
        // AI-metadata cache is then obtained from that connection and read by model name.
        var connection = GridConnection.Connect(deployment.AldatorConnectionString);
        var metadataCache = ModuleAiMetadataStatics.GetCache(connection);
        var result = metadataCache.Read(modelName);
        // Only ServerResult.Retrieved counts as found; any other result becomes a SchemaNotFound
        // error with null Data.
        if (result.Result == ServerResult.Retrieved)
        {
            response.Data = result.Value;
        }
        else
        {
            response.IsError = true;
            response.ErrorType = McpErrorType.SchemaNotFound;
            // The reason is placed in DataDescription here, and Messages is left unset.
            response.DataDescription = "No description was found for that given model.";
            response.Data = null;
        }

        return response;

    }
    /// <inheritdoc />
    public McpToolResponse<Dictionary<string, string>> GetObjectModelSchema(string modelName)
    {
        var response = new McpToolResponse<Dictionary<string, string>>()
        {
            IsError = false,
            DataDescription = "The collection of property names and their associated types (as strings) for a given model.",
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            response.IsError = true;
            response.ErrorType = McpErrorType.SydavanServerError;
            response.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            response.Data = null;
            return response;
        }
        var connection = GridConnection.Connect(deployment.AldatorConnectionString);
        // Follows the same connection pattern as GetObjectModelDescription but reads the
        // property-name-to-type-string dictionary stored under the model name.
        var csvCache = SydavanObjectPropertyInfo.GetCsvInitCache(connection);
        var result = csvCache.Read(modelName);
        if (result.Result == ServerResult.Retrieved)
        {
            response.Data = result.Value;
        }
        else
        {
            response.IsError = true;
            response.ErrorType = McpErrorType.SchemaNotFound;
            response.DataDescription = "No schema was found for that given model.";
            response.Data = null;
        }

        return response;
    }

    /// <inheritdoc />
    public async Task<McpToolResponse<JsonElement>> GetInstanceAsync(string modelName, string instanceId)
    {
        var toolResponse = new McpToolResponse<JsonElement>()
        {
            DataDescription = "The JSON-serialized instance for a given model name and instance ID. It is a collection of property names and values."
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            // add warnings to toolResponse and return without querying instances.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            // Parsing the literal "null" yields a JsonElement whose ValueKind is Null, so Data
            // serializes as JSON null; a default JsonElement would have ValueKind Undefined
            // instead.
            toolResponse.Data = System.Text.Json.JsonSerializer.Deserialize<JsonElement>("null");
            return toolResponse;
        }

        // Each model name gets its own instance service; a null service means the factory could
        // not supply one, and this is reported as SydavanServerError.
        var twinInstanceService = _twinInstanceServiceFactory.GetService(modelName);
        if (twinInstanceService == null)
        {
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "Internal: could not obtain the twin instance service." };
            toolResponse.IsError = true;
            return toolResponse;
        }
        // A null result means no instance with that ID exists for the model, which is handled
        // below as InstanceNotFound.
        var instance = await twinInstanceService.GetAsync(deployment, instanceId);
        if (instance != null)
        {
            // The instance's Module is rendered to text and parsed into a JsonElement, so the
            // response embeds it as a JSON object rather than a quoted string. If the text is not
            // valid JSON, Deserialize throws and the exception leaves this method.
            var json = instance.Module.ToString();
            toolResponse.Data = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json);
        }
        else
        {
            toolResponse.Data = System.Text.Json.JsonSerializer.Deserialize<JsonElement>("null");
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.InstanceNotFound;
            toolResponse.DataDescription = "No instance with the given ID was found for the given model name.";
        }
        return toolResponse;
    }
    /// <inheritdoc />
    public async Task<McpToolResponse<IEnumerable<JsonElement>>> GetSampleInstancesAsync(string modelName)
    {
        var toolResponse = new McpToolResponse<IEnumerable<JsonElement>>()
        {
            DataDescription = "A collection of random instances for the given model. Each instance of the collection is JSON-serialized as a collection of property names and values.",
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            // add warnings to toolResponse and return without querying instances.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            toolResponse.Data = null;
            return toolResponse;
        }
        var instances = new List<JsonElement>();

        var twinInstanceService = _twinInstanceServiceFactory.GetService(modelName);
        if (twinInstanceService == null)
        {
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "Internal: could not obtain the twin instance service." };
            toolResponse.IsError = true;
            return toolResponse;
        }
        // Fetches the model's instance keys; a null or empty key set is a normal empty result, not
        // an error.
        var keys = await twinInstanceService.GetKeysAsync(deployment);
        if (keys == null || keys.Count() == 0)
        {
            toolResponse.IsError = false;
            toolResponse.Data = new List<JsonElement>();
            toolResponse.DataDescription = "No instances have been found for this model.";
        }
        else
        {
            // Caps the sample at the first 10 keys in the order the service returned them; for
            // example, 25 keys become 10 reads, while 4 keys are all read.
            if (keys.Count() > 10)
                keys = keys.Take(10);

            foreach (var key in keys)
            {
                // Instances are fetched one at a time, and any key for which GetAsync returns null
                // is skipped without adding an error.
                var instance = await twinInstanceService.GetAsync(deployment, key);
                if (instance != null)
                {
                    var json = instance.Module.ToString();
                    instances.Add(System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json));
                }
            }
            toolResponse.Data = instances;
            // The note is appended whenever fewer than 10 instances were collected, which covers
            // both a model with fewer keys and skipped keys. With 4 keys the description gains the
            // suffix; with 10 readable instances it does not.
            if (instances.Count < 10)
                toolResponse.DataDescription += " Fewer than 10 instances have been found.";
        }
        return toolResponse;
    }
    /// <inheritdoc />
    public async Task<McpToolResponse<IEnumerable<QueryResultItem>>> QueryInstancesAsync(McpQuery mcpQuery)
    {
        var toolResponse = new McpToolResponse<IEnumerable<QueryResultItem>>()
        {
            DataDescription = "If successful, this response contains a collection of QueryResultItem objects for the instances matching the provided query.",
            IsError = false,
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            // add warnings to toolResponse and return without querying instances.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            toolResponse.Data = null;
            return toolResponse;
        }

        // Build the query spec
        QuerySpec querySpec = new QuerySpec();
        querySpec.AIGenerated = false;
        querySpec.AnomalyDetectionEnabled = false;
        querySpec.QueryName = "AI-Generated";
        querySpec.AnomalyPropertyNames = new List<string>();
        querySpec.ModelName = mcpQuery.ModelName;
        querySpec.IconName = "";
        querySpec.IconShape = "";
        querySpec.IconColor = "";
        querySpec.Continuous = false;
        querySpec.IsRunning = false;
        querySpec.Where = mcpQuery.Where;
        // Caps the row count at 1000, so a requested limit of 5000 becomes 1000 while 50 stays 50.
        querySpec.RowLimit = Math.Min(1000, mcpQuery.RowLimit);
        querySpec.ResultsType = "table";
        querySpec.RelatesToDigitalTwin = true;
        querySpec.PropertyNames = mcpQuery.PropertyNames;

        // Validation runs against the caller's McpQuery and the model's schema before anything is
        // sent to the grid. Any message makes the response an InvalidQuery error that carries all
        // collected messages.
        IEnumerable<string> errors = await EnsureQuerySpecIsValidAsync(deployment, mcpQuery);
        if (errors.Any())
        {
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.InvalidQuery;
            toolResponse.Messages = errors;
            toolResponse.Data = null;
            return toolResponse;
        }

        // The spec reaches the grid as the UTF-8 bytes of its Newtonsoft JSON form, so its
        // serialized property shape is what the server-side handler receives.
        var querySpecString = JsonConvert.SerializeObject(querySpec);
        var querySpecBytes = Encoding.UTF8.GetBytes(querySpecString);
        // Gets the grid cache named after the model, which BuildCache creates with the instance
        // serializers when needed; the spec is then invoked on it with a 20-second timeout.
        var cache = await CacheFactory<string, DataLayer.GridModels.ModuleInstance>.GetCacheAsync(deployment.AldatorConnectionString, querySpec.ModelName, BuildCache);
        InvokeResponse invokeResponse = cache.ServerInvoke(querySpecBytes, "__aldator_svr_inv_IG", TimeSpan.FromSeconds(20));
        // Any result other than InvokeCompleted is a failure. The grid's error bytes are decoded
        // as UTF-8 text for the message, or a fixed note is used when they are null or empty.
        if (invokeResponse.Result != ServerResult.InvokeCompleted)
        {
            // aka an error
            var warning = invokeResponse.ErrorData?.Any() == true ? Encoding.UTF8.GetString(invokeResponse.ErrorData) : "No additional information";
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { warning };
            toolResponse.Data = null;
            return toolResponse;
        }
        else if (invokeResponse.ResultObject == null || !invokeResponse.ResultObject.Any())
        {
            toolResponse.IsError = false;
            toolResponse.ErrorType = McpErrorType.NoErrorDetected;
            toolResponse.Messages = new List<string>() { "No results returned." };
            toolResponse.Data = new List<QueryResultItem>();
            return toolResponse;
        }
        try
        {
            toolResponse.IsError = false;
            // The result bytes are decoded as UTF-8 JSON into a QueryResult. A parse exception, a
            // null result or a null Items collection all end in the catch below as a
            // SydavanServerError carrying the exception message.
            var queryResult = JsonConvert.DeserializeObject<QueryResult>(Encoding.UTF8.GetString(invokeResponse.ResultObject));
            if (queryResult != null)
            {
                if (queryResult.Items.Any())
                {
                    toolResponse.Data = queryResult.Items;
                    toolResponse.DataDescription = "The Data field contains a collection of instances (instance ID and collection of property values corresponding to the properties listed in the ordered PropertyNames property in McpQuery)";
                }
                else
                {
                    toolResponse.Data = new List<QueryResultItem>();
                    toolResponse.DataDescription = "The Data collection is empty. No matching instances were returned.";
                }
            }
            else
                throw new Exception("QueryResult could not be parsed.");
            return toolResponse;
        }
        catch (Exception ex)
        {
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "The query returned an invalid format: " + ex.Message };
            toolResponse.Data = null;
            return toolResponse;
        }
    }
    /// <inheritdoc />
    public async Task<McpToolResponse<object>> CreateChart(McpChartSpec mcpChart)
    {
        var toolResponse = new McpToolResponse<object>()
        {
            DataDescription = "No data is returned in this tool. A chart will be created if IsError is false.",
            IsError = false,
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            // add warnings to toolResponse and return without querying instances.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            toolResponse.Data = null;
            return toolResponse;
        }
        try
        {
            // Builds a widget definition from the chart spec with zero layout values, anomaly
            // detection off and AIGenerated set; a null Where becomes an empty WhereStatement.
            var widgetDetailsToAdd = new WidgetDetails()
            {
                WidgetName = mcpChart.ChartName,
                ModelName = mcpChart.ModelName,
                StateField = mcpChart.StateField,
                ChartType = mcpChart.ChartType,
                AIGenerated = true,
                AggregateFunctionType = mcpChart.AggregateFunctionType,
                AnomalyDetectionEnabled = false,
                GroupByField = mcpChart.GroupByField,
                DisplayWidth = 0,
                DisplayIndex = 0,
                DisplayRow = 0,
                RowSize = 0,
                Where = mcpChart.Where ?? new WhereStatement(),
                MaxAnomalyDataPoints = 10,
                SaveAnomalyDataIntervalSec = 10,
                LastAnomalyCaptureTime = 0L,
                ExportTo = new List<string>(),
                AnomalyPrompt = ""
            };
            // Loads the deployment's Widgets collection before the deployment is passed to
            // AddNewWidgetAsync.
            _context.Entry(deployment).Collection(d => d.Widgets).Load();
            await _widgetService.AddNewWidgetAsync(deployment, widgetDetailsToAdd);
        }
        catch (Exception ex)
        {
            // Any exception from building or saving the widget becomes a SydavanServerError whose
            // only message is the exception text; nothing is rethrown, so callers see failures
            // only through the response.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { ex.Message };
            toolResponse.Data = null;
        }
        return toolResponse;
    }

    private async Task<IEnumerable<string>> EnsureQuerySpecIsValidAsync(Deployment deployment, McpQuery querySpec)
    {
        var errors = new List<string>();

        // Fetches the model's property-to-type dictionary, which both checks below use.
        var schemaPropertyDictionary = await _moduleSchemaService.GetPropertiesAsync(deployment, querySpec.ModelName);

        // The property check runs only when Where is non-null and has at least one entry.
        if (querySpec.Where?.Any() == true)
        {
            // first, let's ensure that the where clause refers to valid properties in the model (that also includes ensuring that the model exists).
            try
            {
                // Called only for its exceptions, since the return value is discarded. A
                // KeyNotFoundException becomes a message naming the model, while other exception
                // types leave this method.
                querySpec.Where.GetWherePropertyTypes(schemaPropertyDictionary);
            }
            catch (KeyNotFoundException ex)
            {
                errors.Add($"Could not retrieve schema type information for model {querySpec.ModelName}: " + ex.Message);
            }

        }

        // Collects mismatches between the where-clause values and the schema types as messages.
        // This step runs whether or not Where has entries, and any exception it throws is
        // discarded, leaving only the messages gathered so far.
        try
        {
            // now, let's ensure that the given values in the where clause correspond to the same type in the schema.
            var whereClauseErrors = querySpec.Where.EnsureTypeCorrectnessForWhereClauseValues(schemaPropertyDictionary);
            if (whereClauseErrors.Count > 0)
            {
                errors.AddRange(whereClauseErrors);
            }
        }
        catch (Exception)
        {
            // we'll just ignore errors in this step
        }


        // An empty list means the query passed both checks.
        return errors;
    }

    /// <summary>
    /// Obtains the FIRST organization and its default deployment.
    /// </summary>
    /// <returns>The deployment or null</returns>
    private Deployment? GetDefaultDeployment()
    {

        // No ordering is applied, so the first organization and first deployment are whichever
        // rows the database returns first. Null is returned when there is no organization or it
        // has no deployments.
        var organization =  _context.Organizations.FirstOrDefault();
        if (organization != null)
        {
            // The Deployments collection is loaded explicitly before FirstOrDefault reads it in
            // memory.
            _context.Entry(organization).Collection(d => d.Deployments).Load();
            return organization.Deployments.FirstOrDefault();
        }
        return null;   
    }

    /// <summary>
    /// This builds a cache with the SLHelper serialization methods.
    /// </summary>
    /// <param name="gridConnection">The grid connection</param>
    /// <param name="cacheName">The cache name</param>
    /// <returns>The cache</returns>
    private Cache<string, DataLayer.GridModels.ModuleInstance> BuildCache(GridConnection gridConnection, string cacheName)
    {
        // Each per-model cache writes values with SLHelper.JsonSerializeWithEventInfoHeader and
        // reads them with SLHelper.JsonDeserializeWithoutInfoHeader, so writing and reading go
        // through different helpers.
        return new CacheBuilder<string, DataLayer.GridModels.ModuleInstance>(cacheName, gridConnection).SetSerialization(SLHelper.JsonSerializeWithEventInfoHeader, SLHelper.JsonDeserializeWithoutInfoHeader).Build();
    }

    /// <inheritdoc />
    public async Task<McpToolResponse<IEnumerable<DigitalTwinMetadataDTO>>> ListDigitalTwins()
    {
        var toolResponse = new McpToolResponse<IEnumerable<DigitalTwinMetadataDTO>>()
        {
            DataDescription = "The list of descriptions of available digital twins and their associated object models.",
            IsError = false,
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            // add warnings to toolResponse and return without querying instances.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            toolResponse.Data = null;
            return toolResponse;
        }
        var dtMetadataEnumerable = await _digitalTwinMetadataService.GetAllDigitalTwinMetadataAsync(deployment);
        // Null or empty metadata leaves Data unset and adds a message with ErrorType
        // ModelNotFound, while IsError stays false. Callers must therefore check Messages as well
        // as IsError to detect the empty case.
        if (dtMetadataEnumerable != null && dtMetadataEnumerable.Any())
        {
            toolResponse.Data = dtMetadataEnumerable;
        }
        else
        {
            toolResponse.IsError = false;
            toolResponse.ErrorType = McpErrorType.ModelNotFound;
            toolResponse.Messages = new List<string>() { "No digital twins were found." };
        }
        return toolResponse;
    }

    /// <inheritdoc />
    public async Task<McpToolResponse<DigitalTwinMetadataDTO>> GetDigitalTwinDescription(string digitalTwinName)
    {
        var toolResponse = new McpToolResponse<DigitalTwinMetadataDTO>()
        {
            DataDescription = "The descriptions of the provided digital twin and its associated object models.",
            IsError = false,
        };
        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            // add warnings to toolResponse and return without querying instances.
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            toolResponse.Data = null;
            return toolResponse;
        }
        // A null DTO means there is no twin by that name; unlike the empty case in
        // ListDigitalTwins, this sets IsError.
        var dtMetadataDto = await _digitalTwinMetadataService.GetDigitalTwinMetadataAsync(deployment, digitalTwinName);
        if (dtMetadataDto != null)
        {
            toolResponse.Data = dtMetadataDto;
        }
        else
        {
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.ModelNotFound;
            toolResponse.Messages = new List<string>() { $"No digital twin description was found for '{digitalTwinName}'." };
        }
        return toolResponse;
    }

    /// <summary>
    /// Computes an aggregation by reusing the widget pipeline: it builds a throwaway pie-chart
    /// WidgetDetails from the spec and sends it through the same grid invoke used for queries,
    /// without validating it or saving it as a widget.
    /// </summary>
    public async Task<McpToolResponse<McpAggregatedData>> GetAggregatedData(McpAggregatedQuery spec)
    {
        var toolResponse = new McpToolResponse<McpAggregatedData>()
        {
            DataDescription = "The result of the aggregation query.",
            IsError = false,
        };

        var deployment = GetDefaultDeployment();
        if (deployment == null)
        {
            toolResponse.IsError = true;
            toolResponse.ErrorType = McpErrorType.SydavanServerError;
            toolResponse.Messages = new List<string>() { "No default deployment was found. This is an internal error." };
            toolResponse.Data = null;
            return toolResponse;
        }

        var widgetDetails = new WidgetDetails()
        {
            WidgetName =DateTimeOffset.UtcNow.ToString(),
            ModelName = spec.ModelName,
            StateField = spec.StateField,
            ChartType = "pie",
            AIGenerated = true,
            AggregateFunctionType = spec.AggregateFunctionType,
            AnomalyDetectionEnabled = false,
            GroupByField = spec.GroupByField,
            DisplayWidth = 0,
            DisplayIndex = 0,
            DisplayRow = 0,
            RowSize = 0,
            Where = spec.Where ?? new WhereStatement(),
            MaxAnomalyDataPoints = 10,
            SaveAnomalyDataIntervalSec = 10,
            LastAnomalyCaptureTime = 0L,
            ExportTo = new List<string>(),
            AnomalyPrompt = ""
        };

        // Unlike QueryInstancesAsync, the payload here is the serialized WidgetDetails rather than
        // a QuerySpec, and no schema validation runs first.
        var querySpecString = JsonConvert.SerializeObject(widgetDetails);
        var querySpecBytes = Encoding.UTF8.GetBytes(querySpecString);
        var cache = await CacheFactory<string, DataLayer.GridModels.ModuleInstance>.GetCacheAsync(deployment.AldatorConnectionString, widgetDetails.ModelName, BuildCache);
        InvokeResponse invokeResponse = cache.ServerInvoke(querySpecBytes, "__aldator_svr_inv_IG", TimeSpan.FromSeconds(20));
        if (invokeResponse.Result != ServerResult.InvokeCompleted)
        {
            // aka an error
            var warning = invokeResponse.ErrorData?.Any() == true ? Encoding.UTF8.GetString(invokeResponse.ErrorData) : "No additional information";
            // On failure IsError is set but ErrorType keeps its default value; the grid's UTF-8
            // error text follows a fixed prefix.
            toolResponse.Messages = new List<string>() { $"The aggregated query failed. {warning}" };
            toolResponse.Data = null;
            toolResponse.IsError = true;
            return toolResponse;
        }
        else if (invokeResponse.ResultObject?.Any() != true)
        {
            // Missing result bytes here, and a null parse result below, both return IsError false
            // with null Data and an explanatory message.
            toolResponse.Messages = new List<string>() { "The aggregated query did not return any results." };
            toolResponse.Data = null;
            return toolResponse;
        }
        // Parse exceptions are not caught in this method, so malformed result JSON propagates to
        // the caller.
        var widgetData = JsonConvert.DeserializeObject<WidgetData>(Encoding.UTF8.GetString(invokeResponse.ResultObject));
        if (widgetData == null)
        {
            toolResponse.Messages = new List<string>() { "The query returned no results. " };
            toolResponse.Data = null;
            return toolResponse;
        }

        // Data points are sorted by Timestamp in ascending order before being wrapped, so the
        // caller receives them in time order whatever order the grid returned them in.
        var mcpData = new McpAggregatedData(widgetData.Data.OrderBy(d => d.Timestamp));
        toolResponse.Data = mcpData;
        return toolResponse;
    }
}
