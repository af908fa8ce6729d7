// Stand-in for the grid server, for tests and local runs: invocation grids. A stored descriptor
// (key = grid id + BootstrappedDelegates) is listed under the grid's fixed IG-list key, and for a
// preinstalled or local-dev grid its worker program is started with SYDAVAN_IG_ID and
// SYDAVAN_SERVER_PORT set; removing the descriptor sends the workers the stop event.
using System.Diagnostics;
using Aldator.Client.GridDeployment;
using Aldator.Client.Net;

namespace GridServer
{
    internal static class InvocationGrids
    {
        public static string Root = "/usr/share/AldaTor Software/PreinstalledIG";

        private static readonly Dictionary<uint, Process> s_workers = new Dictionary<uint, Process>();

        public static void Started(ObjectKey key, byte[] descriptor)
        {
            UpdateList(key, add: true);
            var ig = InvocationGrid.Deserialize(descriptor);
            if (ig.IgDeploymentType == IgDeploymentType.Preinstalled || ig.IgDeploymentType == IgDeploymentType.LocalDevIG)
                Launch(ig);
        }

        // Touching a descriptor (InvocationGridManager.SignalAllInvocationGrids) sends its workers the metadata signal.
        public static void Signal(ObjectKey key) => SendToWorkers(key, ExpirationCodes.STOR_EXP_IG_SIG_META);

        public static void Removed(ObjectKey key)
        {
            UpdateList(key, add: false);
            SendToWorkers(key, ExpirationCodes.STOR_EXP_IG_STOP);
            Process worker;
            lock (s_workers)
            {
                if (!s_workers.Remove(key.AppId, out worker))
                    return;
            }
            // A worker that does not stop on the event is ended after a grace period.
            _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => End(worker));
        }

        private static void SendToWorkers(ObjectKey key, ExpirationCodes code)
        {
            foreach (var channel in Events.IgChannels(key.AppId))
                Events.Deliver(new GridEvent(key, code), new[] { channel }, _ => { });
        }

        public static void StopAll()
        {
            lock (s_workers)
            {
                foreach (var worker in s_workers.Values)
                    End(worker);
                s_workers.Clear();
            }
        }

        private static void Launch(InvocationGrid ig)
        {
            var dir = ig.IgDeploymentType == IgDeploymentType.Preinstalled ? Path.Combine(Root, ig.CodeLocation) : ig.CodeLocation;
            var exe = Path.Combine(dir, ig.ExectuableName);
            if (!File.Exists(exe) && File.Exists(Path.ChangeExtension(exe, ".dll")))
                exe = Path.ChangeExtension(exe, ".dll");
            var isDll = exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            var psi = new ProcessStartInfo(isDll ? "dotnet" : exe, (isDll ? $"\"{exe}\" " : "") + ig.Arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
            };
            psi.Environment["SYDAVAN_IG_ID"] = ig.ID.ToString();
            psi.Environment["SYDAVAN_SERVER_PORT"] = Program.Port.ToString();
            lock (s_workers)
            {
                if (s_workers.Remove(ig.ID, out var old))
                    End(old);
                s_workers[ig.ID] = Process.Start(psi);
            }
        }

        private static void End(Process worker)
        {
            try
            {
                if (!worker.HasExited)
                    worker.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
        }

        // The list InvocationGridManager reads: a KeyListHeader and the descriptor keys.
        private static void UpdateList(ObjectKey key, bool add)
        {
            var value = new byte[32];
            BitConverter.GetBytes(3183289380u).CopyTo(value, 0);
            var listKey = new ObjectKey(SystemAppIds.Internal, value, ObjectKeyFlags.None, 0);
            lock (s_workers)
            {
                var data = GridStore.Get(listKey);
                var keys = (data == null ? ObjectKeyCollection.Empty : new ObjectKeyCollection(data, true)).Where(k => k != key).ToList();
                if (add)
                    keys.Add(key);
                var list = new MemoryStream();
                list.Write(new KeyListHeader((uint)keys.Count).Serialize());
                keys.ForEach(k => list.Write(k.ToByteArray()));
                GridStore.Set(listKey, list.ToArray());
            }
        }
    }
}
