using System.Text;
using Aldator.Client;
using Aldator.Client.QuerySupport;
using Xunit;

namespace Backend.Tests.Client;

/// <summary>
/// The grid client from a caller's code, against the grid stand-in (stubs/GridServer)
/// that .ci/run starts and names through SYDAVAN_HOME.
/// </summary>
public class GridClientTests
{
    internal static GridConnection Connect() => GridConnection.Connect("bootstrapGateways=~");

    private static Cache<string, string> Strings(string name, TimeSpan? timeout = null, TimeoutType type = TimeoutType.Sliding)
    {
        var builder = new CacheBuilder<string, string>(name, Connect());
        if (timeout != null)
            builder.SetObjectTimeout(timeout.Value, type);
        return builder.Build();
    }

    public class Person
    {
        [SydavanIndex(HashIndexPriority.Normal)]
        public string City { get; set; }

        [SydavanIndex(HashIndexPriority.Normal)]
        public int Age { get; set; }

        public string Name { get; set; }
    }

    [Fact]
    public async Task Connect_ByInstalledParams_GivesOnePooledConnection()
    {
        var conn = Connect();

        Assert.Same(conn, await GridConnection.ConnectAsync("bootstrapGateways=~"));
        Assert.Equal("127.0.0.1", conn.LocalHostIp.ToString());
    }

    [Fact]
    public void Crud_AddReadUpdateRemoveClearAndMetadata()
    {
        var cache = Strings("ClientCrud");
        cache.Clear();

        Assert.Equal(ServerResult.Added, cache.Add("a", "one").Result);
        Assert.Equal(ServerResult.AlreadyExistsError, cache.Add("a", "again").Result);
        Assert.Equal("one", cache.Read("a").Value);
        Assert.Equal(ServerResult.Updated, cache.Update("a", "two").Result);
        Assert.Equal(ServerResult.Updated, cache.AddOrUpdate("a", "three").Result);
        Assert.Equal(ServerResult.Added, cache.AddOrUpdate("b", "bee").Result);
        Assert.Equal("three", cache.ReadOrAdd("a", () => "unused").Value);
        Assert.Equal(ServerResult.Added, cache.ReadOrAdd("c", () => "sea").Result);
        Assert.Equal("sea", cache.Read("c").Value);
        Assert.Equal(3, cache.GetMetadata("b").Value.ObjectSize);

        Assert.Equal(ServerResult.Removed, cache.Remove("a").Result);
        Assert.Equal(ServerResult.NotFound, cache.Read("a").Result);
        Assert.Equal(ServerResult.NotFound, cache.Update("a", "x").Result);
        Assert.Equal(ServerResult.NotFound, cache.Remove("a").Result);
        Assert.Equal(ServerResult.NotFound, cache.GetMetadata("a").Result);

        cache.Clear();
        Assert.Equal(ServerResult.NotFound, cache.Read("b").Result);
    }

    [Fact]
    public void Timeouts_SlidingObjectLivesWhileReadAbsoluteObjectExpires()
    {
        var sliding = Strings("ClientSliding", TimeSpan.FromSeconds(2));
        var absolute = Strings("ClientAbsolute", TimeSpan.FromSeconds(2), TimeoutType.Absolute);
        sliding.AddOrUpdate("k", "v");
        absolute.AddOrUpdate("k", "v");

        for (int i = 0; i < 6; i++, Thread.Sleep(500))
            sliding.Read("k");

        Assert.Equal(ServerResult.Retrieved, sliding.Read("k").Result);
        Assert.Equal(ServerResult.NotFound, absolute.Read("k").Result);
        Thread.Sleep(3000);
        Assert.Equal(ServerResult.NotFound, sliding.Read("k").Result);
    }

    [Fact]
    public async Task ExclusiveLock_HoldsOffASecondLockerUntilReleased()
    {
        var cache = Strings("ClientLocks");
        cache.AddOrUpdate("k", "v1");

        var first = cache.ReadExclusive("k");
        Assert.Equal(ServerResult.Retrieved, first.Result);
        Assert.Equal(ServerResult.AlreadyLockedError, cache.TryReadExclusive("k").Result);
        Assert.Equal(ServerResult.AlreadyLockedError, cache.Update("k", "other").Result);

        var second = Task.Run(() => cache.ReadExclusive("k"));
        await Task.Delay(300);
        Assert.False(second.IsCompleted);
        Assert.Equal(ServerResult.Updated, cache.UpdateAndReleaseExclusive("k", "v2", first.LockToken).Result);

        var secondLock = await second.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("v2", secondLock.Value);
        Assert.Equal(ServerResult.Unlocked, cache.ReleaseExclusiveLock("k", secondLock.LockToken).Result);

        cache.Remove("new");
        Assert.Equal(ServerResult.Added, cache.ReadExclusiveOrAdd("new", () => "fresh").Result);
        var existing = cache.ReadExclusiveOrAdd("new", () => "unused");
        Assert.Equal((ServerResult.Retrieved, "fresh"), (existing.Result, existing.Value));
        Assert.Equal(ServerResult.AlreadyLockedError, cache.TryReadExclusive("new").Result);
        Assert.Equal(ServerResult.Updated, cache.UpdateAndReleaseExclusive("new", "newer", existing.LockToken).Result);
    }

    [Fact]
    public void Query_WhereOnIndexedPropertiesAndSelectKeys()
    {
        var cache = new CacheBuilder<string, Person>("ClientPeople", Connect()).UseJsonSerialization().Build();
        cache.Clear();
        cache.Add("ann", new Person { City = "Oslo", Age = 30, Name = "Ann" });
        cache.Add("bob", new Person { City = "Oslo", Age = 41, Name = "Bob" });
        cache.Add("cid", new Person { City = "Rome", Age = 30, Name = "Cid" });

        var oslo = cache.QueryObjects().Where(p => p.City == "Oslo").ToList();
        Assert.Equal(new[] { "Ann", "Bob" }, oslo.Select(p => p.Name).OrderBy(n => n));
        Assert.Equal(new[] { "cid" }, cache.QueryObjects().Where(p => p.Age == 30 && p.City != "Oslo").SelectKeys(cache));
        Assert.Equal(new[] { "bob", "cid" }, cache.QueryObjects().Where(p => p.Age > 40 || p.City == "Rome").SelectKeys(cache).OrderBy(k => k));
        Assert.Equal(new[] { "ann", "cid" }, cache.QueryObjects().Where(p => p.Age >= 30 && p.Age < 41).SelectKeys(cache).OrderBy(k => k));
        Assert.Equal(new[] { "ann", "bob", "cid" }, cache.QueryObjects().SelectKeys(cache).OrderBy(k => k));
        Assert.Equal(new[] { "Ann", "Cid", "Bob" }, cache.QueryObjects().OrderBy(p => p.Age).ThenBy(p => p.City).Select(p => p.Name).ToList());
    }

    [Fact]
    public async Task ExpirationHandler_DecidesWhetherAnExpiredObjectStays()
    {
        var cache = Strings("ClientExpiring", TimeSpan.FromSeconds(2));
        var expired = new List<string>();
        ServiceEvents.SetExpirationHandler(cache, (key, reason) =>
        {
            lock (expired)
                expired.Add(key);
            return reason == ExpirationType.Timeout && key == "keep" && expired.Count(k => k == "keep") == 1
                ? ObjectDisposition.Save : ObjectDisposition.Remove;
        });
        cache.AddOrUpdate("keep", "k");
        cache.AddOrUpdate("drop", "d");

        await Task.Delay(3000);
        Assert.Equal(ServerResult.NotFound, cache.Read("drop").Result);
        Assert.Equal("k", cache.Read("keep").Value);
        await Task.Delay(3500);
        Assert.Equal(ServerResult.NotFound, cache.Read("keep").Result);
        lock (expired)
            Assert.Equal(new[] { "drop", "keep", "keep" }, expired.OrderBy(k => k));
    }
}
