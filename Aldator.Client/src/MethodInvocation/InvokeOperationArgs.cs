using System;
using System.Security.Cryptography;
using System.Text;

namespace Aldator.Client.MethodInvocation
{
    /// <summary>
    /// Operation id and payload of an invoke, in the parameter layout every invoke and posted
    /// event carries: an Int32 byte count of the UTF-8 operation id (-1 for null), the id's
    /// bytes, then the payload (the layout <see cref="EventPayload"/> decodes).
    /// </summary>
    internal class InvokeOperationArgs : SingleObjectInvokeArgs
    {
        internal InvokeOperationArgs(string operationId, byte[] bytes)
            : base(operationId, bytes)
        {
        }

        public static byte[] EncodeInvokeParam(string operationId, byte[] payload)
        {
            byte[] idBytes = operationId == null ? Array.Empty<byte>() : new UTF8Encoding(false).GetBytes(operationId);
            int payloadLength = payload == null ? 0 : payload.Length;
            var param = new byte[sizeof(int) + idBytes.Length + payloadLength];
            BitConverter.TryWriteBytes(param, operationId == null ? -1 : idBytes.Length);
            Buffer.BlockCopy(idBytes, 0, param, sizeof(int), idBytes.Length);
            if (payloadLength > 0)
            {
                Buffer.BlockCopy(payload, 0, param, sizeof(int) + idBytes.Length, payloadLength);
            }
            return param;
        }

        public static InvokeOperationArgs FromRawParamData(byte[] rawParamData)
        {
            var decoded = new EventPayload(rawParamData);
            return new InvokeOperationArgs(decoded.EventInfo, decoded.Bytes);
        }
    }

    internal static class OperationIdExtensions
    {
        /// <summary>
        /// Maps an operation id to the (invoke, merge) ordinal pair that identifies its handler on
        /// both ends: the two halves of the first 128 bits of the id's SHA-256 hash. A null or
        /// empty id gives (0, 0).
        /// </summary>
        public static (ulong, ulong) ToOperationOrdinals(this string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return (0, 0);
            }
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(operationId));
            return (BitConverter.ToUInt64(hash, 0), BitConverter.ToUInt64(hash, 8));
        }
    }
}
