// Stand-in for the grid server, for tests and local runs: the clients' event channels. A client
// registers one channel (its event connections share a cookie), starts handling for caches and
// invocation grids on it, and long-polls it with AsyncRequests; each request carries its answer to
// the previous event.
using System.Threading.Channels;
using Aldator.Client.Net;

namespace GridServer
{
    internal sealed class GridEvent
    {
        public GridEvent(ObjectKey key, ExpirationCodes code)
        {
            Key = key;
            Code = code;
        }

        public ObjectKey Key { get; }
        public ExpirationCodes Code { get; }
        public InvokeContext? Context { get; init; }
        public byte[] InlineParams { get; init; }
        public ObjectKey[] Keys { get; init; }
    }

    internal sealed class EventChannel
    {
        public ulong Cookie;
        public uint ProcessId;
        public int Connections;
        public readonly HashSet<uint> AppIds = new HashSet<uint>();
        public readonly HashSet<uint> IgIds = new HashSet<uint>();
        public readonly Channel<(GridEvent Event, Action<AsyncEventDiposition> Answer)> Queue =
            Channel.CreateUnbounded<(GridEvent, Action<AsyncEventDiposition>)>();
    }

    internal static class Events
    {
        public static readonly uint Epoch = (uint)Environment.ProcessId | 0x10000u;

        private static readonly List<EventChannel> s_channels = new List<EventChannel>();
        private static ulong s_lastCookie;

        // A new channel, or (auxiliary connection) the channel of the cookie given.
        public static EventChannel Register(ulong cookie, uint processId, bool auxiliary)
        {
            lock (s_channels)
            {
                var channel = auxiliary ? s_channels.FirstOrDefault(c => c.Cookie == cookie) : null;
                if (channel == null)
                {
                    channel = new EventChannel { Cookie = ++s_lastCookie, ProcessId = processId };
                    s_channels.Add(channel);
                }
                channel.Connections++;
                return channel;
            }
        }

        // The last connection of a channel closed: events still queued on it go unanswered.
        public static void Leave(EventChannel channel)
        {
            lock (s_channels)
            {
                if (--channel.Connections > 0)
                    return;
                s_channels.Remove(channel);
            }
            channel.Queue.Writer.TryComplete();
            while (channel.Queue.Reader.TryRead(out var item))
                item.Answer(AsyncEventDiposition.NotHandled);
        }

        public static bool Start(ulong cookie, uint id, bool invocationGrid)
        {
            lock (s_channels)
            {
                var channel = s_channels.FirstOrDefault(c => c.Cookie == cookie);
                if (channel == null)
                    return false;
                (invocationGrid ? channel.IgIds : channel.AppIds).Add(id);
                return true;
            }
        }

        public static void Stop(uint processId, uint appId)
        {
            lock (s_channels)
            {
                foreach (var channel in s_channels.Where(c => c.ProcessId == processId))
                    channel.AppIds.Remove(appId);
            }
        }

        public static List<EventChannel> AppChannels(uint appId)
        {
            lock (s_channels)
                return s_channels.Where(c => c.AppIds.Contains(appId)).ToList();
        }

        public static List<EventChannel> IgChannels(uint igId)
        {
            lock (s_channels)
                return s_channels.Where(c => c.IgIds.Contains(igId)).ToList();
        }

        // Offers the event to the candidates in turn until one handles it; the last answer (NotHandled
        // when there is no candidate) goes to answer.
        public static void Deliver(GridEvent ev, IReadOnlyList<EventChannel> candidates, Action<AsyncEventDiposition> answer, int next = 0)
        {
            if (next >= candidates.Count)
            {
                answer(AsyncEventDiposition.NotHandled);
                return;
            }
            Action<AsyncEventDiposition> onAnswer = d =>
            {
                if ((d == AsyncEventDiposition.NotHandled || d == AsyncEventDiposition.NoInvokeHandler) && next + 1 < candidates.Count)
                    Deliver(ev, candidates, answer, next + 1);
                else
                    answer(d);
            };
            if (!candidates[next].Queue.Writer.TryWrite((ev, onAnswer)))
                onAnswer(AsyncEventDiposition.NotHandled);
        }
    }
}
