/*
 * Reports the completion of an invoke event back to the server. UpdateSuccessCount adjusts the
 * counts first. The message is then written as a header, the serialized InvokeContext, and the
 * inline result bytes when there are any, followed by a flush. InitMessageHeader picks an SMI done
 * message for InvokeOneKey and PostEvent events and an invoke done message otherwise;
 * CompleteInvokeResponse expects the matching reply type.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class CompleteInvokeRequest
    {
        public static async Task WriteToStreamAsync(Stream stream, InvokeEventContext invokeEventContext, int successCount, int failCount, bool isLocalClient, CancellationToken cancellationToken)
        {
            // The counts are adjusted before anything is written, so every later step sees the
            // final values.
            UpdateSuccessCount(invokeEventContext, successCount, failCount);

            var hdr = new MessageHeader();
            // The header is built before any write, so the inline-data exception leaves nothing on
            // the stream.
            InitMessageHeader(ref hdr, invokeEventContext, isLocalClient);
            var headerBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, headerBuffer);
            await stream.WriteAsync(headerBuffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);

            var ctxBuffer = new byte[InvokeContext.Size];
            InvokeContext.Serialize(invokeEventContext.InvokeContext, ctxBuffer);
            await stream.WriteAsync(ctxBuffer, 0, InvokeContext.Size, cancellationToken).ConfigureAwait(false);

            // A null or empty result array writes no trailing bytes, which matches the length of
            // zero counted in the header.
            if (invokeEventContext.InlineResultData != null && invokeEventContext.InlineResultData.Length > 0)
            {
                await stream.WriteAsync(invokeEventContext.InlineResultData, 0, invokeEventContext.InlineResultData.Length, cancellationToken).ConfigureAwait(false);
            }

            await stream.FlushAsync().ConfigureAwait(false);
        }

        public static void WriteToStream(Stream stream, InvokeEventContext invokeEventContext, int successCount, int failCount, bool isLocalClient)
        {
            UpdateSuccessCount(invokeEventContext, successCount, failCount);

            var hdr = new MessageHeader();
            InitMessageHeader(ref hdr, invokeEventContext, isLocalClient);
            var headerBuffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, headerBuffer);
            stream.Write(headerBuffer, 0, MessageHeader.Size);

            var ctxBuffer = new byte[InvokeContext.Size];
            InvokeContext.Serialize(invokeEventContext.InvokeContext, ctxBuffer);
            stream.Write(ctxBuffer, 0, InvokeContext.Size);

            if (invokeEventContext.InlineResultData != null && invokeEventContext.InlineResultData.Length > 0)
            {
                stream.Write(invokeEventContext.InlineResultData, 0, invokeEventContext.InlineResultData.Length);
            }

            stream.Flush();
        }

        private static void InitMessageHeader(ref MessageHeader hdr, InvokeEventContext invokeEventContext, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            // The server epoch from the event is echoed in Param2.
            hdr.Param2 = invokeEventContext.ServerEpoch;
            if (invokeEventContext.EventType == EventType.InvokeOneKey || invokeEventContext.EventType == EventType.PostEvent)
            {
                hdr.MessageType = MessageType.SmiDoneRequest;

            }
            else
            {
                hdr.MessageType = MessageType.InvokeDoneRequest;
                // Only SMI completions may carry inline results; a regular invoke done message
                // with result bytes is rejected.
                if (invokeEventContext.InlineResultData != null && invokeEventContext.InlineResultData.Length > 0)
                {
                    throw new InvalidOperationException("Inline result data only allowed for SMI operations.");
                }
            }

            // ResultKey is the key AsyncResponse chose: InlineInvokeKey for one-key events, or the
            // context's ResultsKey.
            hdr.Key = invokeEventContext.ResultKey;
            uint dataLen = (uint)(invokeEventContext.InlineResultData == null ? 0 : invokeEventContext.InlineResultData.Length);
            // For example, 100 inline result bytes give DataLength = InvokeContext.Size + 100;
            // without results it is just InvokeContext.Size. TotalLength is set to the same value.
            hdr.DataLength = (uint)InvokeContext.Size + dataLen;
            hdr.TotalLength = hdr.DataLength;

            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }
        }

        /// <summary>
        /// When LocalDone is set, the caller's counts replace the stored ones. Otherwise only the
        /// exact pair of 0 successes and 1 failure changes anything, moving every success into the
        /// failed count: for example, 5 succeeded and 2 failed become 0 and 7. Any other pair
        /// leaves the counts untouched.
        /// </summary>
        private static void UpdateSuccessCount(InvokeEventContext invokeEventContext, int successCount, int failCount)
        {
            if (invokeEventContext.LocalDone)
            {
                invokeEventContext.NumSuccessful = successCount;
                invokeEventContext.NumFailed = failCount;
            }
            else if (successCount == 0 && failCount == 1)
            {
                invokeEventContext.NumFailed += invokeEventContext.NumSuccessful;
                invokeEventContext.NumSuccessful = 0;
            }
        }
    }
}
