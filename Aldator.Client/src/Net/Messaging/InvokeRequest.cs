/*
 * Builds an invoke-style request and writes it to a stream. The request is a MessageHeader, then
 * an IndexHeader, then the query spec bytes if there are any, then the parameter bytes when the
 * parameter is inline. The async and blocking writers both fill the two headers through
 * InitMessageHeader and InitIndexHeader, emit the same byte sequence and then flush. The operation
 * kind selects fixed codes in both headers. The message header's data length counts every byte
 * after it, so the header values and the bytes written must stay in step.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

namespace Aldator.Client.Net.Messaging
{
    class InvokeRequest
    {
        // client to server

        const uint MGTI_APPID_INVOKE_ONCE = 0x40000001;

        /// <summary>
        /// These operation codes go into IndexHeader.Reserved, and InitIndexHeader chooses one per
        /// operation kind.
        /// </summary>
        const uint SOSSLIB_INDEX_OP_QUERY = 1;
        const uint SOSSLIB_INDEX_OP_INVOKE = 2;
        const uint SOSSLIB_INDEX_OP_INVOKE_ONE_KEY = 3;
        const uint SOSSLIB_INDEX_OP_COUNT = 4;

        /// <summary>
        /// USE_QUERY_SPEC is the value InitIndexHeader writes to Reserved1 whenever a query spec
        /// with a nonzero length is present.
        /// </summary>
        const uint SOSSLIB_QUERY_INDEX_MATCH_ANY = 0;
        const uint SOSSLIB_QUERY_INDEX_MATCH_ALL = 1;
        const uint SOSSLIB_QUERY_USE_QUERY_SPEC = 2;

        public const ulong SOSSLIB_PMI_EVAL_TEST = 0xA5A50CFF00000001UL;
        public const ulong SOSSLIB_PMI_MERGE_GEN = 0xA5A50CFF00000002UL;
        public const ulong SOSSLIB_PMI_EVAL_CLEAR = 0xA5A50CFF00000003UL;
        public const ulong SOSSLIB_PMI_EVAL_APPCT = 0xA5A50CFF00000004UL;
        public const ulong SOSSLIB_PMI_MERGE_APPCT = 0xA5A50CFF00000005UL;

        /// <summary>
        /// Awaits each write before the next one, so the bytes go out in header order: message
        /// header, index header, query spec, inline parameter. The query spec is skipped when its
        /// length is 0, and the parameter is skipped unless its type is Inline.
        /// </summary>
        public static async Task WriteToStreamAsync(Stream stream, InvokeOperation op, uint appId, ObjectKey key, IStreamable querySpec, InvokeParamHolder invokeParam,
            ulong invokeOp, ulong mergeOp, uint ig, TimeSpan timeout, bool isLocalClient, CancellationToken cancellationToken)
        {
            // A null query spec counts as length 0. Nothing is written for it, and the index count
            // starts at 0.
            int querySpecLength = querySpec == null ? 0 : querySpec.Length;

            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, op, appId, key, querySpecLength, invokeParam, isLocalClient);
            IndexHeader ihdr = new IndexHeader();
            InitIndexHeader(ref ihdr, op, appId, querySpecLength, invokeParam, invokeOp, mergeOp, ig, timeout);
            byte[] buffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, buffer);

            await stream.WriteAsync(buffer, 0, MessageHeader.Size, cancellationToken).ConfigureAwait(false);
            byte[] buffer2 = new byte[IndexHeader.Size];
            IndexHeader.Serialize(ihdr, buffer2);
            await stream.WriteAsync(buffer2, 0, IndexHeader.Size, cancellationToken).ConfigureAwait(false);
            if (querySpecLength > 0)
            {
                await querySpec.WriteToAsync(stream, cancellationToken).ConfigureAwait(false);
            }

            if(invokeParam.InvokeParamType == InvokeParamType.Inline)
            {
                await invokeParam.WriteToAsync(stream, cancellationToken).ConfigureAwait(false);
            }

            await stream.FlushAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// Blocking version of WriteToStreamAsync. It builds the same headers and writes the same
        /// byte sequence without a cancellation token.
        /// </summary>
        public static void WriteToStream(Stream stream, InvokeOperation op, uint appId, ObjectKey key, IStreamable querySpec, 
            InvokeParamHolder invokeParam, ulong invokeOp, ulong mergeOp, uint ig, TimeSpan timeout, bool isLocalClient)
        {
            int querySpecLength = querySpec == null ? 0 : querySpec.Length;

            MessageHeader hdr = new MessageHeader();
            InitMessageHeader(ref hdr, op, appId, key, querySpecLength, invokeParam, isLocalClient);
            IndexHeader ihdr = new IndexHeader();
            InitIndexHeader(ref ihdr, op, appId, querySpecLength, invokeParam, invokeOp, mergeOp, ig, timeout);
            byte[] buffer = new byte[MessageHeader.Size];
            MessageHeader.Serialize(hdr, buffer);

            stream.Write(buffer, 0, MessageHeader.Size);
            byte[] buffer2 = new byte[IndexHeader.Size];
            IndexHeader.Serialize(ihdr, buffer2);
            stream.Write(buffer2, 0, IndexHeader.Size);
            if (querySpecLength > 0)
            {
                querySpec.WriteTo(stream);
            }

            if (invokeParam.InvokeParamType == InvokeParamType.Inline)
            {
                invokeParam.WriteTo(stream);
            }

            stream.Flush();
        }

        /// <summary>
        /// Common fields are set first, then the operation switch sets the code in Reserved and any
        /// extra markers. The query-spec step after the switch then overrides Reserved1. For
        /// example, GetNamespaceInfo sets Reserved1 to 1, but with a 10-byte query spec it ends up
        /// as 2.
        /// </summary>
        static void InitIndexHeader(ref IndexHeader ihdr, InvokeOperation op, uint appId, int querySpecLength, InvokeParamHolder invokeParam, 
            ulong invokeOp, ulong mergeOp, uint ig, TimeSpan timeout)
        {
            ihdr.AppId = appId;
            // IndexCount starts as the query spec's byte length, and the SMI and PostEvent cases
            // overwrite it with 1.
            ihdr.IndexCount = (uint)querySpecLength;
            ihdr.InvokeParamType = invokeParam.InvokeParamType;
            ihdr.ParamsKey = invokeParam != null ? invokeParam.ObjKey : ObjectKey.NullKey;
            ihdr.InvocationGridId = ig;

            switch (op)
            {
                case InvokeOperation.Query:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_QUERY;
                    break;

                case InvokeOperation.Count:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_COUNT;
                    break;

                case InvokeOperation.PMI:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_INVOKE;
                    ihdr.RequestVersionNumber = 1;
                    break;

                case InvokeOperation.SMI:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_INVOKE_ONE_KEY;
                    ihdr.IndexCount = 1;
                    break;

                case InvokeOperation.QueryFilter:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_QUERY;
                    ihdr.RequestSpecial = 1;
                    break;

                case InvokeOperation.PostEvent:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_INVOKE_ONE_KEY;
                    ihdr.RequestSpecial = 2;
                    ihdr.IndexCount = 1;
                    break;

                case InvokeOperation.InvokeOnce:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_INVOKE;
                    ihdr.Reserved2 = MGTI_APPID_INVOKE_ONCE;
                    break;

                // GetNamespaceInfo forces the Immediate parameter type over the one copied from
                // invokeParam. It uses the same 0x30000009 code that InitMessageHeader puts in
                // Param1.
                case InvokeOperation.GetNamespaceInfo:
                    ihdr.Reserved = SOSSLIB_INDEX_OP_INVOKE;
                    ihdr.Reserved1 = 1;
                    ihdr.Reserved2 = 0x30000009;
                    ihdr.InvokeParamType = InvokeParamType.Immediate;
                    break;

                default:
                    break;
            }

            if (querySpecLength > 0)
            {
                ihdr.ImmediateQuerySpec = 1;
                ihdr.Reserved1 = SOSSLIB_QUERY_USE_QUERY_SPEC;
            }

            ihdr.InvokeOp = invokeOp;
            ihdr.MergeOp = mergeOp;

            // The cast drops fractional seconds, so 90.7 seconds becomes 90. A timeout of
            // 4,194,304 seconds or more throws before InvokeTimeout is assigned.
            uint timeoutSecs = (uint)timeout.TotalSeconds;
            if (timeoutSecs > 4194303)
            {
                throw new ArgumentOutOfRangeException("invoke timeout cannot exceed 4,194,303 seconds");
            }
            ihdr.InvokeTimeout = timeoutSecs;
        }

        /// <summary>
        /// Param1 carries the app id, except for InvokeOnce and GetNamespaceInfo, which send the
        /// same fixed codes they use in the index header. DataLength and TotalLength are both set
        /// to the byte count that follows this header.
        /// </summary>
        static void InitMessageHeader(ref MessageHeader hdr, InvokeOperation op, uint appId, ObjectKey key, int querySpecLength, 
            InvokeParamHolder invokeParam, bool isLocalClient)
        {
            hdr.Code = MessageHeaderCode.MessageHeader;
            hdr.Version = MessageHeader.MessageHeaderVersion;
            hdr.ProcessId = ClientInfo.ProcessId;
            hdr.InitCount = 1;
            hdr.ClientVersion = 328;
            hdr.MessageType = MessageType.InvokeRequest;
            hdr.Key = key;
            hdr.Cookie = 0;
            hdr.TotalLength = 0;
            hdr.DataLength = 0;

            if (isLocalClient)
            {
                hdr.MessageFlags |= MessageHeaderFlags.LocalClient;
            }
            
            switch(op)
            {
                case InvokeOperation.InvokeOnce:
                    hdr.Param1 = MGTI_APPID_INVOKE_ONCE;
                    break;

                case InvokeOperation.GetNamespaceInfo:
                    hdr.Param1 = 0x30000009;
                    break;

                default:
                    hdr.Param1 = appId;
                    break;
            }

            // Only an inline parameter travels inside this message, so every other parameter type
            // reports a length of 0 in Param3.
            hdr.Param3 = (uint)(invokeParam.InvokeParamType == InvokeParamType.Inline ? invokeParam.Length : 0);

            // For example, a 20-byte query spec and a 100-byte inline parameter give DataLength =
            // IndexHeader.Size + 120, which is exactly what the writers emit after the message
            // header.
            int length = IndexHeader.Size + querySpecLength;
            if (invokeParam.InvokeParamType == InvokeParamType.Inline)
            {
                length += invokeParam.Length;
            }
            hdr.DataLength = (uint)length;
            hdr.TotalLength = hdr.DataLength;
        }
    };
}
