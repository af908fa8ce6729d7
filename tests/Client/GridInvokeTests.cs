using System.Text;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Client.MethodInvocation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Backend.Tests.Client;

/// <summary>
/// Each invoke kind reaches the handler this client registered
/// through ServiceEvents on the grid stand-in's event channel, and the handler's result comes back.
/// </summary>
public class GridInvokeTests
{
    private static Cache<string, string> Cache(string name) =>
        new CacheBuilder<string, string>(name, GridClientTests.Connect()).Build();

    private class CountKeys : ForEach<string, string>
    {
        public readonly List<string> Keys = new List<string>();

        public override void Evaluate(string key, OperationContext<string, string> context)
        {
            if (key == "bad")
                throw new InvalidOperationException("bad object");
            lock (Keys)
                Keys.Add(key);
        }
    }

    private class Concatenate : InvokeOnceHandler
    {
        public Concatenate(GridConnection conn) : base(conn, NullLogger.Instance) { }

        public override byte[] Evaluate(byte[] paramBytes) => paramBytes.Concat(Encoding.UTF8.GetBytes("!")).ToArray();

        public override byte[] Merge(byte[] result1Bytes, byte[] result2bytes) => result1Bytes.Concat(result2bytes).ToArray();
    }

    [Fact]
    public void SingleObjectInvokeAndServerInvoke_ReturnTheHandlersBytes()
    {
        var cache = Cache("InvokeSingle");
        ServiceEvents.SetSingleObjectInvokeHandler(cache, (key, args) =>
            Encoding.UTF8.GetBytes($"{key}/{args.OperationId}/{Encoding.UTF8.GetString(args.Bytes)}"));
        cache.AddOrUpdate("k1", "v");
        cache.AddOrUpdate("k2", "v");

        var response = cache.SingleObjectInvoke("k1", "echo", Encoding.UTF8.GetBytes("hi"));
        Assert.Equal(ServerResult.InvokeCompleted, response.Result);
        Assert.Equal("k1/echo/hi", Encoding.UTF8.GetString(response.ResultObject));

        // A server invoke sends its parameter as it is (here an empty operation id) with the op code as ordinal.
        var server = cache.SingleObjectServerInvoke("k2", BitConverter.GetBytes(0), ServerInvokeOpCode.GetLogEntries, 0);
        Assert.Equal("k2//", Encoding.UTF8.GetString(server.ResultObject));
    }

    [Fact]
    public async Task PostEvent_ReachesThePostedEventHandler()
    {
        var cache = Cache("InvokePosted");
        var posted = new TaskCompletionSource<string>();
        ServiceEvents.SetPostedEventHandler(cache, (key, payload) =>
            posted.TrySetResult($"{key}/{payload.EventInfo}/{Encoding.UTF8.GetString(payload.Bytes)}"));
        cache.AddOrUpdate("k", "v");

        Assert.Equal(ServerResult.Posted, (await cache.PostEventAsync("k", "ping", Encoding.UTF8.GetBytes("data"))).Result);
        Assert.Equal("k/ping/data", await posted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Invoke_EvaluatesEveryObjectAndReportsFailures()
    {
        var cache = Cache("InvokeAll");
        cache.Clear();
        var handler = new CountKeys();
        ServiceEvents.SetInvokeHandler(cache, "count", handler);
        cache.Add("a", "1");
        cache.Add("b", "2");

        var response = cache.Invoke("count", null, TimeSpan.FromSeconds(10));
        Assert.Equal(ServerResult.InvokeCompleted, response.Result);
        Assert.Equal(2, response.SuccessCount);
        Assert.Equal(new[] { "a", "b" }, handler.Keys.OrderBy(k => k));

        cache.Add("bad", "3");
        var failed = cache.Invoke("count", null, TimeSpan.FromSeconds(10));
        Assert.Equal(ServerResult.UnhandledExceptionInCallback, failed.Result);
        Assert.Equal((2, 1), (failed.SuccessCount, failed.FailureCount));
        Assert.Contains("bad object", Encoding.UTF8.GetString(failed.ErrorData));

        Assert.Equal(ServerResult.UnhandledExceptionInCallback, cache.Invoke("no such op", null, TimeSpan.FromSeconds(10)).Result);
    }

    [Fact]
    public void InvokeOnce_RunsTheInvocationGridsHandler()
    {
        var conn = GridClientTests.Connect();
        ServiceEvents.SetInvokeOnceHandler("InvokeOnceIG".ToInvocationGridId(), "shout", new Concatenate(conn));

        var response = conn.InvokeOnce("InvokeOnceIG", "shout", Encoding.UTF8.GetBytes("hey"), TimeSpan.FromSeconds(10));
        Assert.Equal(ServerResult.InvokeCompleted, response.Result);
        Assert.Equal("hey!", Encoding.UTF8.GetString(response.ResultObject));
    }
}
