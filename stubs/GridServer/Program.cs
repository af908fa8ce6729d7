// Stand-in for the grid server, for tests and local runs: one in-memory gateway on 127.0.0.1 that
// owns all 1024 regions and speaks the grid client's wire types.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GridServer
{
    internal static class Program
    {
        internal static int Port;

        private static async Task<int> Main(string[] args)
        {
            if (args.Length == 0 || !ushort.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: GridServer <port> [--ig-root DIR] [--mgt-rest-port N]");
                return 2;
            }
            Port = port;
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--ig-root":
                        InvocationGrids.Root = Path.GetFullPath(args[i + 1]);
                        break;
                    case "--mgt-rest-port":
                        MgtRest.Start(int.Parse(args[i + 1]));
                        break;
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            // bootstrapGateways=~ reads the port from $SYDAVAN_HOME/sydavan_params.txt.
            var home = Environment.GetEnvironmentVariable("SYDAVAN_HOME");
            if (!string.IsNullOrWhiteSpace(home))
            {
                Directory.CreateDirectory(home);
                File.WriteAllText(Path.Combine(home, "sydavan_params.txt"), $"svr_port {port}\n");
            }

            // Workers started for invocation grids end with the stand-in.
            using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => InvocationGrids.StopAll());
            using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => InvocationGrids.StopAll());
            Console.WriteLine($"Grid stand-in listening on 127.0.0.1:{port}");
            GridStore.StartExpiryTimer();

            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                client.NoDelay = true;
                _ = Task.Run(() => new ClientSession(client).RunAsync());
            }
        }
    }
}
