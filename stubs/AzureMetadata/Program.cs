// Stand-in for the Azure instance metadata service (see MetadataServer.cs):
//   AzureMetadata [--port 8169] [--name watchdog-vm]
// serves 127.0.0.1:port until ENTER (or until ended, without a console).
using AzureMetadata;

int port = 8169;
string name = "watchdog-vm";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--name") name = args[i + 1];
}

using MetadataServer server = MetadataServer.Start(port, name);
Console.WriteLine($"Azure metadata stand-in for VM '{name}' on http://127.0.0.1:{port}/ (PUT metadata/scheduledevents sets the events). Hit ENTER to stop.");
if (Console.ReadLine() == null)
{
    Thread.Sleep(Timeout.Infinite);
}
