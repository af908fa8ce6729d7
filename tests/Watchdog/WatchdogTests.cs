using System.Net;
using Aldator.Client;
using Xunit;

namespace Backend.Tests.Watchdog;

/// <summary>The watchdog started as `AzureWatchdogService debug`; one class, so the runs share the grid's lock in turn.</summary>
public class WatchdogTests
{
    private const string Local = "127.0.0.1", Peer = "127.0.0.2", LockKey = "maint_lock_obj";

    [Fact]
    public async Task MaintenanceEvent_LockWaitedFor_HostLeavesAndServiceStopsBeforeApproval_ThenServiceStartsAndLockIsReleased()
    {
        using var run = new WatchdogRun();
        try
        {
            Assert.Equal(ServerResult.Added, WatchdogRun.LockCache.Add(LockKey, "other-host").Result);
            run.SetEvents(WatchdogRun.Event("reboot", "Reboot", TimeSpan.FromMinutes(15)),
                WatchdogRun.Event("other-vm", "Redeploy", TimeSpan.FromMinutes(15), vm: "another-vm"),
                WatchdogRun.Event("started", "Freeze", TimeSpan.Zero, status: "Started"));
            run.WaitFor("Another host holds the maintenance lock object");
            Assert.False(run.Approved("reboot", 3));
            Assert.Equal("Active", await run.HostStatus(Local));

            WatchdogRun.LockCache.Remove(LockKey);
            run.WaitFor("Issuing Leave command to local host.", 10);
            Assert.Equal(Local, WatchdogRun.LockHolder);
            run.WaitFor("Stopping AldaTor service.", 60);
            Assert.True(run.Approved("reboot"));
            Assert.Equal(new[] { "reboot" }, run.Metadata.Approved);
            Assert.Equal("Inactive", await run.HostStatus(Local));
            run.WaitFor("Touched maintenance lock.");

            run.SetEvents();
            run.WaitFor("AldaTor service restarted.");
            Assert.Equal(Local, WatchdogRun.LockHolder);
            run.WaitFor("Removing maintenance lock object from AldaTor service.", 150);
            Assert.True(SpinWait.SpinUntil(() => WatchdogRun.LockCache.Read(LockKey).Result == ServerResult.NotFound, TimeSpan.FromSeconds(5)));
        }
        finally
        {
            WatchdogRun.LockCache.Remove(LockKey);
        }
    }

    [Fact]
    public async Task MaintenanceEvent_OnlyActiveHostIsLeftRunning_TooLittleTimeStopsTheServiceWithoutLeave_LockLostWhenTakenOver()
    {
        using var run = new WatchdogRun();
        try
        {
            await run.HostCommand(Peer, "leave");
            Assert.True(SpinWait.SpinUntil(() => run.HostStatus(Peer).Result == "Inactive", TimeSpan.FromSeconds(10)));
            run.SetEvents(WatchdogRun.Event("reboot-1", "Reboot", TimeSpan.FromMinutes(15)));
            Assert.True(run.Approved("reboot-1"));
            Assert.True(run.Logged("This is the only active host in the store."));
            Assert.False(run.Logged("Stopping AldaTor service."));

            await run.HostCommand(Peer, "join");
            Assert.True(SpinWait.SpinUntil(() => run.HostStatus(Peer).Result == "Active", TimeSpan.FromSeconds(10)));
            run.SetEvents(WatchdogRun.Event("reboot-2", "Reboot", TimeSpan.FromMinutes(2)));
            Assert.True(run.Approved("reboot-2"));
            Assert.True(run.Logged("Not enough time for leave operation."));
            Assert.True(run.Logged("Stopping AldaTor service."));
            Assert.Equal(Local, WatchdogRun.LockHolder);
            Assert.Equal("Active", await run.HostStatus(Local));

            WatchdogRun.LockCache.Update(LockKey, "other-host");
            run.WaitFor("maintenance lock object was taken over by another host.");
        }
        finally
        {
            WatchdogRun.LockCache.Remove(LockKey);
        }
    }

    [Fact]
    public async Task HealthEndpoint_AnswersFromTheHostStatus_AndWithTheManagementApiDownIsUnhealthyAndStillStopsForMaintenance()
    {
        using var run = new WatchdogRun();
        string url = $"http://localhost:{run.HealthPort}/";

        Assert.Equal("{\"Status\":\"Healthy\"}", await run.Http.GetStringAsync(url));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await run.Http.PostAsync(url, new StringContent(""))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await run.Http.GetAsync(url + "status")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await run.Http.GetAsync(url + "?status")).StatusCode);

        run.MgtRest.Dispose();
        Assert.Equal("{\"Status\":\"Unhealthy\"}", await run.Http.GetStringAsync(url));
        run.SetEvents(WatchdogRun.Event("reboot", "Reboot", TimeSpan.FromMinutes(15)));
        Assert.True(run.Approved("reboot"));
        Assert.True(run.Logged("Error leaving the AldaTor store. Proceeding with service shutdown."));
        Assert.True(run.Logged("Stopping AldaTor service."));
    }
}
