using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Aldator.Client;
using Aldator.Client.MethodInvocation;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Client;
using Aldator.Modules.Common;
using Xunit;

namespace Backend.Tests.Modules;

/// <summary>
/// The module clients and the common MessageSender against the grid stand-in; each test plays the module host (absent from the tree) by registering
/// the handlers the host would register on the module's cache.
/// </summary>
public class ModuleClientTests
{
    private static GridConnection Connect() => GridConnection.Connect("bootstrapGateways=~");

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    private class CountPumps(ConcurrentBag<string> seen) : ForEach<string, byte[]>
    {
        public override void Evaluate(string key, OperationContext<string, byte[]> context)
        {
            if (key == "broken")
                throw new InvalidOperationException("pump broken");
            seen.Add(key);
        }
    }

    [Fact]
    public async Task ApiModuleClient_InvokeAndInvokeAllReachTheHandlersTheModuleHostRegistered()
    {
        var conn = Connect();
        var hostCache = new CacheBuilder<string, byte[]>("ApiPumps", conn).Build();
        hostCache.Clear();
        hostCache.AddOrUpdate("p1", Utf8("north"));
        hostCache.AddOrUpdate("p2", Utf8("south"));
        ServiceEvents.SetSingleObjectInvokeHandler(hostCache, (key, args) =>
        {
            var request = SmiRequestPayload.ParseSmiRequestPayload(args.Bytes);
            return new SmiResponsePayload
            {
                ResponseStatus = SmiResponseStatus.Success,
                Payload = Utf8($"{args.OperationId}:{key}:{request.StringKey}:{Encoding.UTF8.GetString(request.Payload)}")
            }.ToBytes();
        });
        var seen = new ConcurrentBag<string>();
        ServiceEvents.SetInvokeHandler(hostCache, "count", new CountPumps(seen));

        var client = new ApiModuleClient("ApiPumps", conn);

        Assert.Equal("rpm:p1:p1:x", Encoding.UTF8.GetString(client.Invoke("p1", "rpm", Utf8("x"))));
        Assert.Equal("rpm:p2:p2:y", Encoding.UTF8.GetString(await client.InvokeAsync("p2", "rpm", Utf8("y"))));
        client.InvokeAll("count", []);
        Assert.Equal(["p1", "p2"], seen.Order());
        await client.InvokeAllAsync("count", []);
        Assert.Equal(4, seen.Count);

        hostCache.AddOrUpdate("broken", Utf8("?"));
        var failed = Assert.Throws<AldatorModuleException>(() => client.InvokeAll("count", []));
        Assert.Contains("pump broken", failed.Message);
    }

    [Fact]
    public void ApiModuleClient_TurnsModuleStatusesAndHandlerFailuresIntoExceptions()
    {
        var conn = Connect();
        var hostCache = new CacheBuilder<string, byte[]>("ApiValves", conn).Build();
        hostCache.AddOrUpdate("v1", Utf8("valve"));
        ServiceEvents.SetSingleObjectInvokeHandler(hostCache, (key, args) => args.OperationId switch
        {
            "crash" => throw new InvalidOperationException("host crashed"),
            "unknown" => new SmiResponsePayload { ResponseStatus = SmiResponseStatus.OperationIdNotFound, Payload = null }.ToBytes(),
            "missing" => new SmiResponsePayload { ResponseStatus = SmiResponseStatus.ObjectNotFound, Payload = null }.ToBytes(),
            "noCreate" => new SmiResponsePayload { ResponseStatus = SmiResponseStatus.CreationNotAllowed, Payload = null }.ToBytes(),
            _ => new SmiResponsePayload { ResponseStatus = SmiResponseStatus.UnhandledExceptionInModuleCallback, Payload = Utf8("boom") }.ToBytes(),
        });
        var client = new ApiModuleClient("ApiValves", conn);

        Assert.Contains("host crashed", Assert.Throws<AldatorModuleException>(() => client.Invoke("v1", "crash", [])).Message);
        Assert.Throws<InvalidOperationException>(() => client.Invoke("v1", "unknown", []));
        Assert.Contains("CreateObject() implementation returned null", Assert.Throws<KeyNotFoundException>(() => client.Invoke("v1", "missing", [])).Message);
        Assert.Contains("ObjNotFoundBehavior.Create", Assert.Throws<KeyNotFoundException>(() => client.Invoke("v1", "noCreate", [])).Message);
        Assert.EndsWith(Environment.NewLine + "boom", Assert.Throws<AldatorModuleException>(() => client.Invoke("v1", "other", [])).Message);
    }

    [Fact]
    public async Task MessageModuleClient_PostsThePackedMessageToTheModuleHostsHandler()
    {
        var conn = Connect();
        var hostCache = new CacheBuilder<string, byte[]>("MsgPumps", conn).Build();
        var received = new TaskCompletionSource<EventPayload>();
        // The posted object need not exist yet, so the host takes the target id from the event info.
        ServiceEvents.SetPostedEventHandler(hostCache, (string key, EventPayload payload) =>
        {
            if (payload.EventInfo.Contains("\"broken\""))
                throw new InvalidOperationException("handler failed");
            received.TrySetResult(payload);
        });
        var client = new MessageModuleClient("MsgPumps", conn);

        await client.SendMessageAsync("p1", Utf8("{\"rpm\":7}"));

        var payload = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var info = JsonDocument.Parse(payload.EventInfo);
        Assert.Equal("p1", info.RootElement.GetProperty("targetId").GetString());
        Assert.Equal("MsgPumps", info.RootElement.GetProperty("targetModuleName").GetString());
        Assert.Equal(MessageList.Pack([Utf8("{\"rpm\":7}")]), payload.Bytes);

        var failed = await Assert.ThrowsAsync<AldatorModuleException>(() => client.SendMessageAsync("broken", Utf8("{}")));
        Assert.Contains("handler failed", failed.Message);
    }

    [Fact]
    public async Task MessageSender_SendsMessagesAndVerbsToTheModuleHost()
    {
        var conn = Connect();
        var hostCache = new CacheBuilder<string, byte[]>("DtPumps", conn).Build();
        hostCache.AddOrUpdate("p1", Utf8("north"));
        var received = new TaskCompletionSource<EventPayload>();
        ServiceEvents.SetPostedEventHandler(hostCache, (string key, EventPayload payload) => received.TrySetResult(payload));
        string invoked = null;
        ServiceEvents.SetSingleObjectInvokeHandler(hostCache, (key, args) =>
        {
            invoked = $"{args.OperationId}:{key}:{Encoding.UTF8.GetString(SmiRequestPayload.ParseSmiRequestPayload(args.Bytes).Payload)}";
            return new SmiResponsePayload { ResponseStatus = SmiResponseStatus.Success, Payload = null }.ToBytes();
        });
        var sender = new MessageSender(conn);

        await sender.SendToMessageModuleAsync("DtPumps", "p1", [Utf8("{\"rpm\":7}")]);
        Assert.Equal(MessageList.Pack([Utf8("{\"rpm\":7}")]), (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Bytes);

        Assert.Equal(SmiResponseStatus.Success, await sender.SendDTVerbAsync("DtPumps", "p1", "Step", Utf8("fast"), simulationTime: 1500));
        Assert.Equal("Step\t1500:p1:fast", invoked);
    }
}
