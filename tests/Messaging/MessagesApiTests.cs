using System.Net;
using System.Text;
using System.Text.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Backend.Tests.DataLayer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Backend.Tests.Messaging;

/// <summary>
/// POST api/v1/Messages/{module}/{instanceId} of the started messaging API; each test plays the module host:
/// it holds the module's instance in the module's cache and registers the posted-event handler there.
/// </summary>
public class MessagesApiTests
{
    private static TaskCompletionSource<(string Key, EventPayload Payload)> HostModule(string module, string instanceId)
    {
        var received = new TaskCompletionSource<(string, EventPayload)>();
        var hostCache = new CacheBuilder<string, byte[]>(module, GridConnection.Connect("bootstrapGateways=~")).Build();
        hostCache.AddOrUpdate(instanceId, []);
        ServiceEvents.SetPostedEventHandler(hostCache, (string key, EventPayload payload) => received.TrySetResult((key, payload)));
        return received;
    }

    [Fact]
    public async Task PostedMessagesReachTheModuleHandlerPacked()
    {
        var received = HostModule("MsgApiPumps", "p1");
        using var run = new MessagingRun();

        var response = await run.Post("api/v1/Messages/MsgApiPumps/p1", """[{"rpm": 7}, {"rpm": 8, "on": true}]""");

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var (key, payload) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var info = JsonDocument.Parse(payload.EventInfo);
        Assert.Equal("p1", key);
        Assert.Equal("p1", info.RootElement.GetProperty("targetId").GetString());
        Assert.Equal("MsgApiPumps", info.RootElement.GetProperty("targetModuleName").GetString());
        Assert.Equal(MessageList.Pack([Encoding.UTF8.GetBytes("""{"rpm":7}"""), Encoding.UTF8.GetBytes("""{"rpm":8,"on":true}""")]), payload.Bytes);
    }

    [Fact]
    public async Task BadBodiesOversizedBatchesAndUnknownModulesAreRefused()
    {
        HostModule("MsgApiValves", "v1");
        using var run = new MessagingRun();

        Assert.Equal(HttpStatusCode.BadRequest, (await run.Post("api/v1/Messages/MsgApiValves/v1", """{"rpm": 7}""")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await run.Post("api/v1/Messages/MsgApiValves/v1", "[{")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await run.Post("api/v1/Messages/MsgApiValves/v1", "[1]")).StatusCode);
        string batch = "[" + string.Join(",", Enumerable.Repeat("""{"rpm": 7}""", 7000)) + "]";
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await run.Post("api/v1/Messages/MsgApiValves/v1", batch)).StatusCode);
    }

    [Fact]
    public async Task WithRequiredApiKeysOnlyAKnownKeyPostsThroughItsDeploymentsGrid()
    {
        var received = HostModule("MsgApiFans", "f1");
        string key = new string('A', 39) + "1";
        string database = TestPostgres.NewDatabase();
        using var context = new DataContext(new DbContextOptionsBuilder<DataContext>()
            .UseNpgsql(database, b => b.MigrationsAssembly("PostgreSQLMigrations")).Options, new ConfigurationBuilder().Build());
        context.Database.Migrate();
        try
        {
            context.Organizations.Add(new Organization { OrgName = "org", Deployments = [new Deployment
                { Name = "dep", AldatorConnectionString = "bootstrapGateways=~", ApiKeys = [new ApiKey { KeyValue = key }] }] });
            context.SaveChanges();
            // No default grid connection string: only the key's deployment names one.
            using (var run = new MessagingRun("--Security:Authentication:RequireApiKey=true", "--Security:Authentication:DefaultAldatorConnectionString=",
                "--DatabaseType=postgresql", $"--ConnectionStrings:postgresql={database}"))
            {
                foreach (string query in new[] { "", "?apiKey=" + key[1..], "?apiKey=" + new string('B', 40) })
                    Assert.Equal(HttpStatusCode.Unauthorized, (await run.Post("api/v1/Messages/MsgApiFans/f1" + query, "[{}]")).StatusCode);

                Assert.Equal(HttpStatusCode.Accepted, (await run.Post("api/v1/Messages/MsgApiFans/f1?apiKey=" + key, "[{}]")).StatusCode);
                Assert.Equal("f1", (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Key);
            }
        }
        finally
        {
            context.Database.EnsureDeleted();
        }
    }
}
