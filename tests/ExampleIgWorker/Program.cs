// Example invocation-grid worker: the grid's launcher starts it with SYDAVAN_IG_ID and SYDAVAN_SERVER_PORT set.
// InvocationGridService connects and calls Startup.Configure, which writes what it was given to the cache named
// after the IG; a metadata signal is written there the same way. A shutdown from the grid stops the host.
using System.Text;
using Aldator.Client;
using Aldator.InvocationGrid.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton<IInvocationGridStartup, Startup>();
builder.Services.AddHostedService<InvocationGridService>();
builder.Build().Run();

class Startup : IInvocationGridStartup
{
    public void Configure(GridConnection gridConnection, ILogger logger, byte[] startupParam, string igName)
    {
        var cache = new CacheBuilder<string, byte[]>(igName, gridConnection).Build();
        cache.AddOrUpdate("configured", startupParam);
        cache.AddOrUpdate("pid", BitConverter.GetBytes(Environment.ProcessId));
        InvocationGridSignals.MetadataSignaled += (sender, e) =>
            cache.AddOrUpdate("signaled", Encoding.UTF8.GetBytes(e.InvocationGridName));
    }
}
