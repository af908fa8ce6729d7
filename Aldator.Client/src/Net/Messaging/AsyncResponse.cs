/*
 * Reads one server-pushed async event: a fixed-size message header and, for invoke events, an
 * InvokeContext block followed by optional inline parameter bytes. CreateResponse validates the
 * header, turns licensing and wrong-client return codes into exceptions, and maps the expiration
 * code in Key2.AppId to an EventType. The readers then refine invoke events into log, post-event
 * or one-key variants and choose the result key the completion message will use. ReadInvokeKeys
 * and FlushInvokeKeys consume a following key list in blocks through a pooled buffer. Every reader
 * expects the stream to be positioned at the next unread part of the message.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Holds one decoded async event; its properties are set only by the static readers in this
    /// class.
    /// </summary>
    internal class AsyncResponse
    {
        public AsyncEventDiposition LastResult { get; private set; }
        public uint ServerEpoch { get; private set; }
        public ObjectKey ObjectKey { get; private set; }
        public EventType EventType { get; private set; }
        public InvokeEventContext InvokeEventContext { get; private set; }
        /// <summary>
        /// Header DataLength minus InvokeContext.Size. It is used only for invoke events and is
        /// negative for headers whose DataLength is smaller than a context.
        /// </summary>
        public int InlineParamsDataLength { get; private set; }

        /// <summary>
        /// Process-wide shared pool; each buffer rented here is returned in a finally block,
        /// including when a read throws.
        /// </summary>
        static ArrayPool<byte> s_bufferMgr = ArrayPool<byte>.Shared;

        public static async Task<AsyncResponse> ReadResponseAsync(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            await MessagingHelper.RecvAsync(stream, replyHeaderBuffer, MessageHeader.Size).ConfigureAwait(false);

            var response = CreateResponse(replyHeaderBuffer);
            // Only these three event types make the reader consume an InvokeContext; for every
            // other type the header is the whole message.
            if (response.EventType == EventType.InvokeEval || response.EventType == EventType.InvokeMerge || response.EventType == EventType.InvokeOneKey)
            {
                var invokeEvent = await ReadInvokeEventArgsAsync(response, stream, response.EventType).ConfigureAwait(false);

                // The branches are tested in order, so RequestSpecial takes precedence. For
                // example, an InvokeEval with RequestSpecial 1 and app id 1073741825 becomes
                // InvokeLog, not PostEvent.
                if (response.EventType == EventType.InvokeEval && invokeEvent.InvokeContext.ReqHdr.RequestSpecial != 0)
                {
                    // The response and the context are retagged together so that later handlers
                    // agree on the type. ResultKey is left unset on this path.
                    response.EventType = invokeEvent.EventType = EventType.InvokeLog;
                }
                else if (response.EventType == EventType.InvokeEval && invokeEvent.InvokeContext.ReqHdr.AppId == 1073741825u)
                {
                    // Post events keep the context's ResultsKey. CompleteInvokeRequest later
                    // answers PostEvent with an SMI done message.
                    response.EventType = invokeEvent.EventType = EventType.PostEvent;
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }
                else if (response.EventType == EventType.InvokeMerge && invokeEvent.InvokeContext.ReqHdr.AppId == 1073741825u)
                {
                    response.EventType = invokeEvent.EventType = EventType.PostEventMerge;
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }
                else if (response.EventType == EventType.InvokeOneKey)
                {
                    // One-key invokes use the fixed InlineInvokeKey instead of the context's
                    // ResultsKey. While the type stays InvokeOneKey, the completion is sent as an
                    // SMI done message.
                    invokeEvent.ResultKey = ObjectKey.InlineInvokeKey;
                    // RequestSpecial 2 retags the event as InvokeLogBlock but keeps the inline
                    // key.
                    if (invokeEvent.InvokeContext.ReqHdr.RequestSpecial == 2)
                    {
                        response.EventType = invokeEvent.EventType = EventType.InvokeLogBlock;
                    }
                }
                else
                {
                    // Plain InvokeEval and InvokeMerge events report into the context's
                    // ResultsKey.
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }

                response.InvokeEventContext = invokeEvent;
            }

            return response;
        }

        /// <summary>
        /// Blocking counterpart of ReadResponseAsync. Its branch chain also has an internal-app
        /// case mapping InvokeEval to InvokeOnceEval, which is tested after both app id 1073741825
        /// checks.
        /// </summary>
        public static AsyncResponse ReadResponse(Stream stream)
        {
            var replyHeaderBuffer = new byte[MessageHeader.Size];
            MessagingHelper.Recv(stream, replyHeaderBuffer, MessageHeader.Size);

            var response = CreateResponse(replyHeaderBuffer);
            if (response.EventType == EventType.InvokeEval || response.EventType == EventType.InvokeMerge || response.EventType == EventType.InvokeOneKey)
            {
                var invokeEvent = ReadInvokeEventArgs(response, stream, response.EventType);

                if (response.EventType == EventType.InvokeEval && invokeEvent.InvokeContext.ReqHdr.RequestSpecial != 0)
                {
                    response.EventType = invokeEvent.EventType = EventType.InvokeLog;
                }
                else if (response.EventType == EventType.InvokeEval && invokeEvent.InvokeContext.ReqHdr.AppId == 1073741825u)
                {
                    response.EventType = invokeEvent.EventType = EventType.PostEvent;
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }
                else if (response.EventType == EventType.InvokeMerge && invokeEvent.InvokeContext.ReqHdr.AppId == 1073741825u)
                {
                    response.EventType = invokeEvent.EventType = EventType.PostEventMerge;
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }
                else if (response.EventType == EventType.InvokeEval && invokeEvent.InvokeContext.ReqHdr.AppId == SystemAppIds.Internal)
                {
                    // An invoke-once (InvokeOnce sends it for the internal app) goes to the invoke-once handlers.
                    response.EventType = invokeEvent.EventType = EventType.InvokeOnceEval;
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }
                else if (response.EventType == EventType.InvokeOneKey)
                {
                    invokeEvent.ResultKey = ObjectKey.InlineInvokeKey;
                    if (invokeEvent.InvokeContext.ReqHdr.RequestSpecial == 2)
                    {
                        response.EventType = invokeEvent.EventType = EventType.InvokeLogBlock;
                    }
                }
                else
                {
                    invokeEvent.ResultKey = invokeEvent.InvokeContext.ResultsKey;
                }

                response.InvokeEventContext = invokeEvent;
            }

            return response;
        }

        /// <summary>
        /// Decodes and validates the header only; it never touches the stream, so callers must read
        /// any InvokeContext afterwards.
        /// </summary>
        private static AsyncResponse CreateResponse(byte[] replyHeaderBuffer)
        {
            var response = new AsyncResponse();

            var replyHeader = MessageHeader.Deserialize(replyHeaderBuffer);
            if (replyHeader.Code != MessageHeaderCode.MessageHeader)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message header in async response.", replyHeaderBuffer);
            }

            // This is tested before the message-type check because the licensing refusal arrives
            // as an AccessReply rather than an AsyncReply.
            if (replyHeader.MessageType == MessageType.AccessReply && replyHeader.ReturnCode == -6)  // Not licensed for async used
            {
                throw new NotLicensedException();
            }

            if (replyHeader.MessageType != MessageType.AsyncReply)
            {
                MessagingHelper.ThrowMessageHeaderProtocolException("Invalid message type in async response.", replyHeaderBuffer);
            }

            if (replyHeader.ReturnCode == -5)
            {
                throw new WrongClientException();
            }

            response.ServerEpoch = replyHeader.Param1;
            response.ObjectKey = replyHeader.Key;
            // For example, DataLength equal to InvokeContext.Size + 16 gives 16 inline bytes, and
            // DataLength equal to InvokeContext.Size gives 0, so no inline data is read.
            response.InlineParamsDataLength = (int)replyHeader.DataLength - InvokeContext.Size;

            // LastResult is set only for a null key; otherwise it keeps its default value.
            if (response.ObjectKey.IsNullKey)
            {
                response.LastResult = AsyncEventDiposition.Null;

            }

            // The expiration code carried in the second key's AppId chooses the event type; each
            // code maps to exactly one EventType.
            switch ((ExpirationCodes)replyHeader.Key2.AppId)
            {
                case ExpirationCodes.STOR_EXP_NULL:
                    response.EventType = EventType.Null;
                    break;

                case ExpirationCodes.STOR_EXP_TIMEOUT:
                    response.EventType = EventType.Timeout;
                    break;

                case ExpirationCodes.STOR_EXP_LRUMEM:
                    response.EventType = EventType.LowMemory;
                    break;

                case ExpirationCodes.STOR_EXP_DEPEND:
                    response.EventType = EventType.Dependency;
                    break;

                case ExpirationCodes.STOR_EXP_INV_EVAL:
                    response.EventType = EventType.InvokeEval;
                    break;

                case ExpirationCodes.STOR_EXP_INV_MERGE:
                    response.EventType = EventType.InvokeMerge;
                    break;

                case ExpirationCodes.STOR_EXP_INV_EVAL_ONE_KEY:
                    response.EventType = EventType.InvokeOneKey;
                    break;

                case ExpirationCodes.STOR_EXP_REFRESHA:
                    response.EventType = EventType.Load;
                    break;

                case ExpirationCodes.STOR_EXP_WRITEBEH:
                    response.EventType = EventType.Store;
                    break;

                case ExpirationCodes.STOR_EXP_ERASEBEH:
                    response.EventType = EventType.Erase;
                    break;

                case ExpirationCodes.STOR_EXP_IG_STOP:
                    response.EventType = EventType.StopInvocationGrid;
                    break;

                case ExpirationCodes.STOR_EXP_IG_SIG:
                    response.EventType = EventType.RefreshInvocationGrid;
                    break;

                case ExpirationCodes.STOR_EXP_IG_SIG_META:
                    response.EventType = EventType.MetaSignalInvocationGrid;
                    break;

                case ExpirationCodes.STOR_EXP_IG_SIG_SIMRUN:
                    response.EventType = EventType.InvocationGridRunSimulation;
                    break;

                case ExpirationCodes.STOR_EXP_IG_SIG_SIMREKEY:
                    response.EventType = EventType.InvocationGridSimulationRekey;
                    break;

                case ExpirationCodes.STOR_EXP_IG_SIG_STARTRECORD:
                    response.EventType = EventType.InvocationGridStartRecording;
                    break;

                case ExpirationCodes.STOR_EXP_IG_SIG_STOPRECORD:
                    response.EventType = EventType.InvocationGridStopRecording;
                    break;

                // Any unlisted code aborts the read with the raw value in the message, leaving the
                // response undelivered.
                default:
                    throw new NotImplementedException(string.Format(@"Unexpected event code {0} returned from server in async response.", replyHeader.Key2.AppId));
            }

            return response;
        }

        /// <summary>
        /// Reads the InvokeContext and any inline parameters that follow it. It must run right
        /// after the header and uses the length CreateResponse computed.
        /// </summary>
        private static async Task<InvokeEventContext> ReadInvokeEventArgsAsync(AsyncResponse response, Stream stream, EventType eventType)
        {
            byte[] contextBuffer = null;

            try
            {
                // Rent may return a longer array; only the first InvokeContext.Size bytes are
                // filled before deserializing.
                contextBuffer = s_bufferMgr.Rent(InvokeContext.Size);
                await MessagingHelper.RecvAsync(stream, contextBuffer, InvokeContext.Size).ConfigureAwait(false);

                var gridContext = InvokeContext.Deserialize(contextBuffer);
                // A wrong marker here means the stream is out of step with the message layout.
                if (gridContext.Code != MessageHeaderCode.InvokeContext)
                {
                    throw new ProtocolViolationException("Invalid InvokeContext struct in async response.");
                }

                var ctx = new InvokeEventContext(gridContext, eventType);

                if (response.InlineParamsDataLength > 0)
                {
                    // Trailing bytes are accepted only when the context declares inline
                    // parameters.
                    if (ctx.InvokeParamType != InvokeParamType.Inline)
                    {
                        throw new ProtocolViolationException("Invalid data after InvokeContext (STOR_INVCON).");
                    }

                    // The inline parameters go into a new exact-size array rather than the pooled
                    // buffer, because they live on in the returned context.
                    ctx.InlineParamsData = new byte[response.InlineParamsDataLength];
                    await MessagingHelper.RecvAsync(stream, ctx.InlineParamsData, response.InlineParamsDataLength).ConfigureAwait(false);
                }

                return ctx;
            }
            finally
            {
                if (contextBuffer != null)
                {
                    s_bufferMgr.Return(contextBuffer);
                }
            }
        }

        /// <summary>
        /// Blocking counterpart of ReadInvokeEventArgsAsync, with the same checks and the same
        /// buffer handling.
        /// </summary>
        private static InvokeEventContext ReadInvokeEventArgs(AsyncResponse response, Stream stream, EventType eventType)
        {
            byte[] contextBuffer = null;

            try
            {
                contextBuffer = s_bufferMgr.Rent(InvokeContext.Size);
                MessagingHelper.Recv(stream, contextBuffer, InvokeContext.Size);
                var gridContext = InvokeContext.Deserialize(contextBuffer);
                if (gridContext.Code != MessageHeaderCode.InvokeContext)
                {
                    throw new ProtocolViolationException("Invalid InvokeContext struct in async response.");
                }

                var ctx = new InvokeEventContext(gridContext, eventType);

                if (response.InlineParamsDataLength > 0)
                {
                    if (ctx.InvokeParamType != InvokeParamType.Inline)
                    {
                        throw new ProtocolViolationException("Invalid data after InvokeContext (STOR_INVCON).");
                    }

                    ctx.InlineParamsData = new byte[response.InlineParamsDataLength];
                    MessagingHelper.Recv(stream, ctx.InlineParamsData, response.InlineParamsDataLength);
                }

                return ctx;
            }
            finally
            {
                if (contextBuffer != null)
                {
                    s_bufferMgr.Return(contextBuffer);
                }
            }
        }

        /// <summary>
        /// Lazy iterator: nothing is read until enumeration starts, and keys come off the stream as
        /// the caller advances.
        /// </summary>
        public static IEnumerable<ObjectKey> ReadInvokeKeys(Stream stream, int keyCount)
        {
            byte[] keyBuffer = null;

            try
            {
                // One block of 250 keys needs 250 * ObjectKey.Size bytes from this buffer.
                keyBuffer = s_bufferMgr.Rent(10000);


                var remainingKeys = keyCount;
                // For example, keyCount 600 is read as blocks of 250, 250 and 100; a keyCount of
                // zero or less reads nothing.
                while (remainingKeys > 0)
                {
                    // read keys in block of 250 keys at a time
                    var keysToRead = remainingKeys < 250 ? remainingKeys : 250;
                    MessagingHelper.Recv(stream, keyBuffer, keysToRead * ObjectKey.Size);
                    for (int i = 0; i < keysToRead; i++)
                    {
                        // Yields happen inside the try, so the buffer is returned only when
                        // enumeration ends or the enumerator is disposed. Stopping early leaves
                        // the unread keys on the stream.
                        yield return new ObjectKey(keyBuffer, i * ObjectKey.Size, ObjectKey.Size);
                    }

                    remainingKeys -= keysToRead;
                }
            }
            finally
            {
                if (keyBuffer != null)
                {
                    s_bufferMgr.Return(keyBuffer);
                }
            }
        }
        /// <summary>
        /// Reads and discards keyCount keys in the same 250-key blocks as ReadInvokeKeys, so the
        /// stream ends up positioned after the key list.
        /// </summary>
        public static void FlushInvokeKeys(Stream stream, int keyCount)
        {
            byte[] keyBuffer = null;

            try
            {
                keyBuffer = s_bufferMgr.Rent(10000);
                int remainingKeys = keyCount;
                while (remainingKeys > 0)
                {
                    // read keys in block of 250 keys at a time
                    int keysToRead = remainingKeys < 250 ? remainingKeys : 250;
                    MessagingHelper.Recv(stream, keyBuffer, keysToRead * ObjectKey.Size);
                    remainingKeys -= keysToRead;
                }
            }
            finally
            {
                if (keyBuffer != null)
                {
                    s_bufferMgr.Return(keyBuffer);
                }
            }
        }

    }
}
