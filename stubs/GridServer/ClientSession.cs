// Stand-in for the grid server, for tests and local runs: one client connection. Reads each
// request's MessageHeader (and the data that follows it) and writes the reply the client's
// Net/Messaging response classes read.
using System.Collections;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;

namespace GridServer
{
    internal sealed class ClientSession
    {
        private const uint GatewayVersion = 1;
        private const uint LoopbackHostId = 0x7F000001;     // 127.0.0.1, first octet in the high byte
        private const uint ExtendedHeaderFollows = 0x4000;  // put Param1 bit
        private static readonly TimeSpan LongPollTime = TimeSpan.FromSeconds(10);

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private EventChannel _channel;
        private Action<AsyncEventDiposition> _lastAnswer;

        public ClientSession(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public async Task RunAsync()
        {
            try
            {
                var buffer = new byte[MessageHeader.Size];
                while (true)
                {
                    await _stream.ReadExactlyAsync(buffer);
                    var hdr = MessageHeader.Deserialize(buffer);
                    if (hdr.Code != MessageHeaderCode.MessageHeader || !await HandleAsync(hdr))
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is EndOfStreamException || ex is ObjectDisposedException)
            {
                // The client closed the connection.
            }
            finally
            {
                _lastAnswer?.Invoke(AsyncEventDiposition.NotHandled);
                if (_channel != null)
                    Events.Leave(_channel);
                _client.Dispose();
            }
        }

        private async Task<bool> HandleAsync(MessageHeader hdr)
        {
            int rc;
            switch (hdr.MessageType)
            {
                case MessageType.GatewayListRequest:
                    // One gateway (this one) owning every region.
                    var gateway = new MemoryStream();
                    var writer = new BinaryWriter(gateway);
                    writer.Write(0xA5A50702u);
                    writer.Write(LoopbackHostId);
                    writer.Write((uint)Program.Port);
                    var regions = new int[32];
                    new BitArray((int)RegionMapper.RegionCount, true).CopyTo(regions, 0);
                    Array.ForEach(regions, writer.Write);
                    var list = Reply(MessageType.GatewayListReply, 1);
                    list.Param1 = 1;
                    await SendAsync(list, gateway.ToArray());
                    return true;

                case MessageType.HostIpRequest:
                    var host = Reply(MessageType.HostIpReply, 1);
                    host.Param1 = LoopbackHostId;
                    await SendAsync(host);
                    return true;

                case MessageType.GetMaxClientCacheSizeRequest:
                    await SendAsync(Reply(MessageType.GetMaxClientCacheSizeReply, 1));
                    return true;

                case MessageType.Read:
                case MessageType.Lock:
                    rc = GridStore.Read(ref hdr, hdr.MessageType == MessageType.Lock || (hdr.Param2 & 16) != 0, out var data, out var version);
                    var read = Reply(MessageType.AccessReply, rc);
                    read.Param1 = version;
                    await SendAsync(read, hdr.MessageType == MessageType.Read ? data : null);
                    return true;

                case MessageType.Put:
                    await PutAsync(hdr);
                    return true;

                case MessageType.Remove:
                case MessageType.RemoveAndUnlock:
                    rc = GridStore.Remove(ref hdr);
                    if (rc > 0 && hdr.Key.IsBootstrappedIgKey())
                        InvocationGrids.Removed(hdr.Key);
                    await SendAsync(Reply(MessageType.AccessReply, rc));
                    return true;

                case MessageType.Unlock:
                    await SendAsync(Reply(MessageType.AccessReply, GridStore.Unlock(ref hdr)));
                    return true;

                case MessageType.ReadMetadata:
                    var found = GridStore.TryGetMetadata(hdr.Key, out var metadata);
                    await SendAsync(Reply(MessageType.AccessReply, found ? 1 : (int)ReturnCode.ObjectNotFound),
                        found ? SydavanObjMetadata.Serialize(metadata) : null);
                    return true;

                case MessageType.UpdateMetadata:
                    await ReadAsync(hdr.TotalLength);
                    rc = GridStore.Touch(hdr.Key);
                    if (rc > 0 && hdr.Key.IsBootstrappedIgKey())
                        InvocationGrids.Signal(hdr.Key);
                    await SendAsync(Reply(MessageType.AccessReply, rc));
                    return true;

                case MessageType.ClearStoreRequest:
                    GridStore.Clear(hdr.Param1);
                    await SendAsync(Reply(MessageType.ClearStoreReply, 1));
                    return true;

                case MessageType.InvokeRequest:
                    var body = await ReadAsync(hdr.DataLength);
                    var ihdr = IndexHeader.Deserialize(body[..IndexHeader.Size]);
                    var inlineStart = body.Length - (int)hdr.Param3;
                    var (invokeRc, result) = await Invokes.RunAsync(hdr, ihdr, body[IndexHeader.Size..inlineStart],
                        ihdr.InvokeParamType == InvokeParamType.Inline ? body[inlineStart..] : null);
                    await SendAsync(Reply(MessageType.InvokeReply, invokeRc), result);
                    return true;

                case MessageType.InvokeDoneRequest:
                case MessageType.SmiDoneRequest:
                    Invokes.Complete(await ReadAsync(hdr.DataLength));
                    await SendAsync(Reply(hdr.MessageType + 1, 1));
                    return true;

                case MessageType.RegisterEventRequest:
                    _channel ??= Events.Register(hdr.Cookie, hdr.ProcessId, (hdr.MessageFlags & MessageHeaderFlags.IsAuxiliaryEventHandler) != 0);
                    var registered = Reply(MessageType.RegisterEventReply, 1);
                    registered.Param1 = Events.Epoch;
                    registered.Cookie = _channel.Cookie;
                    await SendAsync(registered);
                    return true;

                case MessageType.StartEventRequest:
                    // Key set = an invocation grid's events (Param1 = grid id), else a cache's (Param1 = app id).
                    var started = hdr.Param2 == Events.Epoch && Events.Start(hdr.Cookie, hdr.Param1, !hdr.Key.IsNullKey);
                    var start = Reply(MessageType.StartEventReply, started ? 1 : (int)ReturnCode.EpochMismatch);
                    start.Param1 = Events.Epoch;
                    await SendAsync(start);
                    return true;

                case MessageType.StopEventRequest:
                    Events.Stop(hdr.ProcessId, hdr.Param1);
                    var stop = Reply(MessageType.StopEventReply, 1);
                    stop.Param1 = Events.Epoch;
                    await SendAsync(stop);
                    return true;

                case MessageType.AsyncRequest:
                    await NextEventAsync(hdr);
                    return true;

                default:
                    Console.Error.WriteLine($"Grid stand-in: unsupported message {hdr.MessageType}; closing the connection.");
                    return false;
            }
        }

        // Put: header, optional ExtendedDataHeader, object data, then the announced blocks.
        private async Task PutAsync(MessageHeader hdr)
        {
            var body = await ReadAsync(hdr.TotalLength);
            var pos = 0;
            var blocks = new List<(uint Length, BlockType Type)>();
            if ((hdr.Param1 & ExtendedHeaderFollows) != 0)
            {
                var raw = new byte[Marshal.SizeOf<ExtendedDataHeader>()];
                Array.Copy(body, raw, Math.Min(raw.Length, body.Length));
                var ext = MemoryMarshal.Read<ExtendedDataHeader>(raw);
                pos = ext.Size;
                blocks.Add((ext.BufLen0, ext.BlockType0));
                blocks.Add((ext.BufLen1, ext.BlockType1));
                blocks.Add((ext.BufLen2, ext.BlockType2));
                blocks.RemoveRange((int)ext.NumBlocks, 3 - (int)ext.NumBlocks);
            }
            var data = body[pos..(pos += (int)hdr.DataLength)];
            byte[] propertySpec = null, keyString = null;
            foreach (var (length, type) in blocks)
            {
                var block = body[pos..(pos += (int)length)];
                if (type == BlockType.Properties)
                    propertySpec = block;
                else if (type == BlockType.KeyString)
                    keyString = block;
            }

            var rc = GridStore.Put(ref hdr, data, propertySpec, keyString, out var version);
            if (rc > 0 && hdr.Key.IsBootstrappedIgKey())
                InvocationGrids.Started(hdr.Key, data);
            var reply = Reply(MessageType.AccessReply, rc);
            reply.Param1 = version;
            reply.LockTicket = hdr.LockTicket;
            await SendAsync(reply);
        }

        // Long poll: settle the previous event with the disposition this request carries, then send
        // the channel's next event, or a null event when none comes in time.
        private async Task NextEventAsync(MessageHeader hdr)
        {
            var answer = _lastAnswer;
            _lastAnswer = null;
            answer?.Invoke((AsyncEventDiposition)hdr.Param1);

            var reply = Reply(MessageType.AsyncReply, _channel == null ? -5 : 1);
            reply.Param1 = Events.Epoch;
            if (_channel == null)
            {
                await SendAsync(reply);
                return;
            }

            GridEvent ev = null;
            using (var cts = new CancellationTokenSource(LongPollTime))
            {
                try
                {
                    (ev, _lastAnswer) = await _channel.Queue.Reader.ReadAsync(cts.Token);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is System.Threading.Channels.ChannelClosedException)
                {
                }
            }
            if (ev == null)
            {
                await SendAsync(reply);
                return;
            }

            reply.Key = ev.Key;
            reply.Key2 = new ObjectKey((uint)ev.Code);
            var payload = new MemoryStream();
            if (ev.Context is InvokeContext ctx)
            {
                var ctxBytes = new byte[InvokeContext.Size];
                InvokeContext.Serialize(ctx, ctxBytes);
                payload.Write(ctxBytes);
                payload.Write(ev.InlineParams ?? Array.Empty<byte>());
                reply.DataLength = (uint)payload.Length;
                foreach (var key in ev.Keys ?? Array.Empty<ObjectKey>())
                    payload.Write(key.ToByteArray());
            }
            await SendAsync(reply, payload.ToArray(), setLength: false);
        }

        private static MessageHeader Reply(MessageType type, int returnCode)
        {
            return new MessageHeader
            {
                Code = MessageHeaderCode.MessageHeader,
                Version = MessageHeader.MessageHeaderVersion,
                InitCount = 1,
                MessageType = type,
                ReturnCode = returnCode,
                Param2 = GatewayVersion,
            };
        }

        private async Task SendAsync(MessageHeader hdr, byte[] data = null, bool setLength = true)
        {
            if (setLength)
                hdr.DataLength = hdr.TotalLength = (uint)(data?.Length ?? 0);
            var bytes = new byte[MessageHeader.Size + (data?.Length ?? 0)];
            MessageHeader.Serialize(hdr, bytes);
            data?.CopyTo(bytes, MessageHeader.Size);
            await _stream.WriteAsync(bytes);
        }

        private async Task<byte[]> ReadAsync(uint length)
        {
            var bytes = new byte[length];
            await _stream.ReadExactlyAsync(bytes);
            return bytes;
        }
    }
}
