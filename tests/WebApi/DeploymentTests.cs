using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using ModelContextProtocol.Client;
using Npgsql;
using Xunit;

namespace Backend.Tests.WebApi;

/// <summary>A deployment's data exporters, simulation, machine learning, rule-based models and MCP tools over HTTP against the started web API, with the grid stand-in of .ci/run.</summary>
[Collection("WebApi")]
public class DeploymentTests(WebApiProgram api)
{
    private static readonly GridConnection Grid = GridConnection.Connect("bootstrapGateways=~");

    private static Cache<string, byte[]> GridCache(string name) => new CacheBuilder<string, byte[]>(name, Grid).Build();

    private static JsonElement Json(byte[] bytes) => JsonDocument.Parse(bytes).RootElement;

    private async Task<(string Token, string Path)> SignIn(string root)
    {
        var (org, deployment) = api.OnPremDeployment();
        return ((await api.LoginAsync()).Tokens.GetProperty("access_token").GetString(), $"{root}/{org}/{deployment}");
    }

    private void Sql(string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(api.WebDb);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task DataExporters_AddListGetStartStopDelete()
    {
        var (token, path) = await SignIn("api/v1/DataExporters");
        var exporters = GridCache("__aldator_data_exporters");
        var exporter = new { name = "csvOut", type = "CSV", status = "Active", parameters = new { appName = "meters", destination = "/tmp/meters.csv" } };

        Assert.Equal(HttpStatusCode.Created, (await api.SendAsync(HttpMethod.Post, path, token, exporter)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await api.SendAsync(HttpMethod.Post, path, token, exporter)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Post, path, token, new { name = "x", type = "CSV", parameters = new { appName = "a" } })).StatusCode);
        Assert.Equal(["csvOut"], await (await api.SendAsync(HttpMethod.Get, path, token)).Content.ReadFromJsonAsync<string[]>());
        Assert.Equal(ServerResult.Retrieved, exporters.Read("csvOut").Result);

        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, path + "/csvOut/stop", token)).StatusCode);
        var stopped = await (await api.SendAsync(HttpMethod.Get, path + "/csvOut", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Inactive", stopped.GetProperty("status").GetString());
        Assert.Equal(ServerResult.NotFound, exporters.Read("csvOut").Result);
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, path + "/csvOut/start", token)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Post, path + "/csvOut/start", token)).StatusCode);
        Assert.Equal("/tmp/meters.csv", Json(exporters.Read("csvOut").Value).GetProperty("Parameters").GetProperty("destination").GetString());

        // only an active user may start or stop an exporter
        Sql("""UPDATE "Organizations" SET "ActivationStatus" = $1""", (int)ActivationStatus.Suspended);
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(HttpMethod.Post, path + "/csvOut/stop", token)).StatusCode);
        }
        finally
        {
            Sql("""UPDATE "Organizations" SET "ActivationStatus" = $1""", (int)ActivationStatus.Active);
        }

        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Delete, path + "/csvOut", token)).StatusCode);
        Assert.Equal(ServerResult.NotFound, exporters.Read("csvOut").Result);
        foreach (var unknown in new[] { (HttpMethod.Get, ""), (HttpMethod.Delete, ""), (HttpMethod.Post, "/start"), (HttpMethod.Post, "/stop") })
            Assert.Equal(HttpStatusCode.NotFound, (await api.SendAsync(unknown.Item1, path + "/csvOut" + unknown.Item2, token)).StatusCode);
    }

    [Fact]
    public async Task Simulation_CommandsChangeTheControlObject()
    {
        var (token, path) = await SignIn("api/v1/Simulation");
        var control = GridCache("__aldator_simulation_control");
        object Parameters(double speedup) => new { status = "Running", targetSpeedup = speedup, timeInterval = 10, timeUnit = "Seconds", simulationType = "Basic" };

        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, path + "/Start", token, Parameters(2.5))).StatusCode);
        var running = Json(control.Read("DT_simulation").Value);
        Assert.Equal("Running", running.GetProperty("status").GetString());
        Assert.Equal(2.5, running.GetProperty("targetSpeedup").GetDouble());

        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, path + "/Pause", token, Parameters(1))).StatusCode);
        Assert.Equal("Paused", Json(control.Read("DT_simulation").Value).GetProperty("status").GetString());
        var parameters = await (await api.SendAsync(HttpMethod.Get, path, token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Paused", parameters.GetProperty("status").GetString());
        Assert.Equal(1, parameters.GetProperty("effectiveSpeedup").GetDouble());

        // without an end time in the parameters, a resumed simulation runs until the maximum time
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, path + "/Resume", token, Parameters(1))).StatusCode);
        Assert.Equal(DateTimeOffset.MaxValue.ToUnixTimeSeconds(), Json(control.Read("DT_simulation").Value).GetProperty("endTime").GetInt64());

        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, path + "/Stop", token, Parameters(1))).StatusCode);
        Assert.Equal("UserRequested", (await (await api.SendAsync(HttpMethod.Get, path, token)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("stopReason").GetString());
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return stream.ToArray();
    }

    [Fact]
    public async Task ContinuousMachineLearning_AlgorithmSettingsAndRetrainingData()
    {
        var (token, path) = await SignIn("api/v1/account/ContinuousMachineLearning");
        async Task<HttpResponseMessage> Upload(string fileName, byte[] file)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(file), "machineLearningFile", fileName } };
            var request = new HttpRequestMessage(HttpMethod.Put, path + "/algorithms/Meter/spikes") { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await api.Http.SendAsync(request);
        }

        var metadata = JsonSerializer.Serialize(new { AlgorithmReferenceName = "spikes", AlgorithmType = "FastTree", MinimumNumberOfDataPointsForRetraining = 10 });
        var algorithm = Zip(("metadata.json", metadata), ("model.bin", "trained"));
        Assert.Equal(HttpStatusCode.OK, (await Upload("spikes.zip", algorithm)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("spikes.txt", algorithm)).StatusCode);

        Assert.Equal(algorithm, await (await api.SendAsync(HttpMethod.Get, path + "/algorithms/Meter/spikes", token)).Content.ReadAsByteArrayAsync());
        var algorithms = await (await api.SendAsync(HttpMethod.Get, path + "/algorithms/Meter", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Meter", algorithms[0].GetProperty("digitalTwinModelName").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await api.SendAsync(HttpMethod.Get, path + "/algorithms/NoModel/spikes", token)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Get, path + "/algorithms/NoModel", token)).StatusCode);

        var settings = new { digitalTwinModelName = "Meter", algorithmReferenceName = "spikes", algorithmType = "FastTree", autoRetrainingLevel = "DataGatheringOnly", minimumNumberOfDataPointsForRetraining = 3, maximumNumberOfDataPointsToHold = 50 };
        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Put, path + "/retrainingSettings/Meter/spikes", token, settings)).StatusCode);
        var stored = await (await api.SendAsync(HttpMethod.Get, path + "/retrainingSettings/Meter/spikes", token)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("DataGatheringOnly", 50), (stored.GetProperty("autoRetrainingLevel").GetString(), stored.GetProperty("maximumNumberOfDataPointsToHold").GetInt32()));
        Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Put, path + "/retrainingSettings/NoModel/spikes", token, settings with { digitalTwinModelName = "NoModel" })).StatusCode);

        // data points gathered in the grid for retraining
        var data = GridCache("__aldator_ml_retraining_data_" + MachineLearningTrainedAlgorithmInfo.GetStoreKey("Meter", "spikes"));
        data.AddOrUpdate("p1", Encoding.UTF8.GetBytes("""{"Load":1.5,"Site":"north"}"""));
        data.AddOrUpdate("p2", Encoding.UTF8.GetBytes("""{"Load":2,"Site":"south, east"}"""));
        Assert.Equal("2", await (await api.SendAsync(HttpMethod.Get, path + "/retrainingData/Meter/spikes/count", token)).Content.ReadAsStringAsync());
        var csv = (await (await api.SendAsync(HttpMethod.Get, path + "/retrainingData/Meter/spikes", token)).Content.ReadAsStringAsync()).Split(Environment.NewLine);
        Assert.Equal("Load,Site", csv[0]);
        Assert.Contains("2,\"south, east\"", csv);
        Assert.Equal(HttpStatusCode.OK, (await api.SendAsync(HttpMethod.Delete, path + "/retrainingData/Meter/spikes", token)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Get, path + "/retrainingData/Meter/spikes", token)).StatusCode);
    }

    [Fact]
    public async Task RuleBasedModel_RulesAndModelsAreValidated()
    {
        const string path = "api/v1/RuleBasedModel";
        var (token, _) = await SignIn(path);
        object Model(string rule) => new
        {
            modelName = "Tank",
            languageVersion = "1.0",
            instanceProperties = new[] { new { name = "Id", type = "String" }, new { name = "Level", type = "Double" } },
            messageProperties = new { incoming = new[] { new { name = "Id", type = "String" }, new { name = "Level", type = "Double" } } },
            messageRules = new[] { new { name = "Fill", text = rule } }
        };
        async Task<JsonElement> Send(HttpMethod method, string route, object body, HttpStatusCode expected)
        {
            var response = await api.SendAsync(method, route, token, body);
            Assert.Equal(expected, response.StatusCode);
            return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        const string good = "IF Incoming.Level > 90 THEN Level = Incoming.Level LogMessage(\"full\") END";
        Assert.Equal(0, (await Send(HttpMethod.Post, path + "/ValidateModel", Model(good), HttpStatusCode.OK)).GetArrayLength());
        var unknown = await Send(HttpMethod.Post, path + "/ValidateModel", Model("Volume = 1"), HttpStatusCode.BadRequest);
        Assert.Equal("In rule Fill (at position 1): Unknown instance property 'Volume'.", unknown[0].GetString());

        Assert.Equal(0, (await Send(HttpMethod.Get, path + "/ValidateRule", new { ruleToValidate = new { name = "Drain", text = "Level = 0" }, modelToValidateAgainst = Model(good) }, HttpStatusCode.OK)).GetArrayLength());
        var malformed = await Send(HttpMethod.Get, path + "/ValidateRule", new { ruleToValidate = new { name = "Drain", text = "IF Level > THEN" }, modelToValidateAgainst = Model(good) }, HttpStatusCode.OK);
        Assert.Equal("Drain", malformed[0].GetProperty("ruleName").GetString());

        // against a model of the deployment: its model zip holds the definition
        var (org, deployment) = api.OnPremDeployment();
        Sql("""
            WITH m AS (INSERT INTO "Module" ("DeploymentId", "ModuleType", "Name") SELECT "DeploymentId", $1, 'Tank' FROM "Deployments" WHERE "ExternalId" = $2 RETURNING "ModuleId")
            INSERT INTO "ResourceFile" ("ModuleId", "ResourceFileType", "FileContents", "Filename") SELECT "ModuleId", $3, $4, 'Tank.zip' FROM m
            """, (int)ModuleType.Dt, deployment, (int)ResourceFileType.ModelZip, Zip(("Tank.json", JsonSerializer.Serialize(Model(good)))));
        string route = $"{path}/{org}/{deployment}/Tank/ValidateRule";
        await Send(HttpMethod.Get, route, new { name = "Drain", text = "IF Incoming.Level < 10 THEN Level = 0 END" }, HttpStatusCode.OK);
        var error = await Send(HttpMethod.Get, route, new { name = "Drain", text = "Level = Incoming.Pressure" }, HttpStatusCode.BadRequest);
        Assert.Equal(("Drain", "Unknown incoming property 'Pressure'."), (error[0].GetProperty("ruleName").GetString(), error[0].GetProperty("errorMessage").GetString()));

        var schema = await Send(HttpMethod.Get, path + "/SchemaDefinitions/1.0", null, HttpStatusCode.OK);
        Assert.Equal("Id", schema.GetProperty("builtInProperties").GetProperty("instanceProperties")[0].GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await api.SendAsync(HttpMethod.Get, path + "/SchemaDefinitions/0.9", token)).StatusCode);
    }

    [Fact]
    public async Task Mcp_ToolsAreListedAndCalledOnTwinsAndInstances()
    {
        var (token, twins) = await SignIn("api/v1/Twins");
        Assert.Equal(HttpStatusCode.Created, (await api.SendAsync(HttpMethod.Post, twins, token, new { digitalTwinName = "Plant", description = "a power plant" })).StatusCode);
        ModuleAiMetadataStatics.GetCache(Grid).AddOrUpdate("Meter", new ModuleAiMetadata { Name = "Meter", Description = "an electricity meter" });
        GridCache(Constants.WidgetModulesNamespace).AddOrUpdate("Meter", Encoding.UTF8.GetBytes("""{"Id":"string","Load":"number","Site":"string"}"""));
        foreach (var (id, load, site) in new[] { ("m1", 5, "north"), ("m2", 7, "north"), ("m3", 20, "south") })
        {
            var json = Encoding.UTF8.GetBytes($$"""{"Id":"{{id}}","Load":{{load}},"Site":"{{site}}"}""");
            GridCache("Meter").AddOrUpdate(id, [.. BitConverter.GetBytes(0u), .. BitConverter.GetBytes(json.Length), .. json]);
        }
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(api.Http.BaseAddress, "api/mcp"),
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }
        }));
        async Task<JsonElement> Call(string tool, object arguments = null)
        {
            var named = JsonSerializer.SerializeToElement(arguments ?? new { }).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
            return JsonSerializer.SerializeToElement((await client.CallToolAsync(tool, named)).StructuredContent);
        }
        var where = new[] { new { clause = new[] { new { property = "Site", comparisonOperator = "==", value = "north" } } } };
        try
        {
            Assert.Equal(9, (await client.ListToolsAsync()).Count);
            Assert.Contains("Digital Twins", (await Call("what_are_digital_twins")).GetProperty("data").GetString());
            Assert.Equal("Plant", (await Call("list_digital_twins")).GetProperty("data")[0].GetProperty("digitalTwinName").GetString());
            Assert.Equal("a power plant", (await Call("describe_digital_twin", new { modelName = "Plant" })).GetProperty("data").GetProperty("description").GetString());
            Assert.Equal("ModelNotFound", (await Call("describe_digital_twin", new { modelName = "Mill" })).GetProperty("errorType").GetString());
            Assert.Equal("an electricity meter", (await Call("describe_model", new { modelName = "Meter" })).GetProperty("data").GetProperty("description").GetString());
            Assert.Equal(7, (await Call("get_instance", new { modelName = "Meter", instanceId = "m2" })).GetProperty("data").GetProperty("Load").GetInt32());
            Assert.Equal("InstanceNotFound", (await Call("get_instance", new { modelName = "Meter", instanceId = "m9" })).GetProperty("errorType").GetString());
            Assert.Equal(3, (await Call("get_sample_instances", new { modelName = "Meter" })).GetProperty("data").GetArrayLength());

            var found = await Call("query_instances", new { query = new { modelName = "Meter", propertyNames = new[] { "Load" }, rowLimit = 10, where } });
            Assert.Equal(["m1:5", "m2:7"], found.GetProperty("data").EnumerateArray().Select(i => i.GetProperty("instanceId").GetString() + ":" + i.GetProperty("properties")[0].GetString()).Order());
            var badWhere = new[] { new { clause = new[] { new { property = "Voltage", comparisonOperator = "==", value = "1" } } } };
            Assert.Equal("InvalidQuery", (await Call("query_instances", new { query = new { modelName = "Meter", propertyNames = new[] { "Load" }, where = badWhere } })).GetProperty("errorType").GetString());

            var sums = await Call("get_aggregated_data", new { query = new { modelName = "Meter", stateField = "Load", aggregateFunctionType = "Sum", groupByField = "Site" } });
            Assert.Equal((12, 20), (sums.GetProperty("data").GetProperty("data")[0].GetProperty("values").GetProperty("north").GetInt32(), sums.GetProperty("data").GetProperty("data")[0].GetProperty("values").GetProperty("south").GetInt32()));
            var chart = new { query = new { chartName = "LoadBySite", modelName = "Meter", chartType = "pie", stateField = "Load", aggregateFunctionType = "Average", groupByField = "Site", where } };
            Assert.False((await Call("create_chart", chart)).GetProperty("isError").GetBoolean());
            Assert.Contains("already exists", (await Call("create_chart", chart)).GetProperty("messages")[0].GetString());

            // without a bearer token the tools are hidden
            await using var anonymous = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(api.Http.BaseAddress, "api/mcp") }));
            Assert.Empty(await anonymous.ListToolsAsync());
        }
        finally
        {
            await api.SendAsync(HttpMethod.Delete, twins + "/Plant", token);
        }
    }
}
