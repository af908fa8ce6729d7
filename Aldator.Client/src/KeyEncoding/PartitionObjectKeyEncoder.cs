using System;
using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Integer keys that address a partition (0 to 1023) of the grid rather than one object.
    /// </summary>
    public class PartitionObjectKeyEncoder : KeyEncoder<int>
    {
        internal override KeyEncodingResult Encode(int key)
        {
            var keyBytes = new byte[ObjectKey.KeyLength];
            BitConverter.GetBytes(key).CopyTo(keyBytes, 0);
            return new KeyEncodingResult(keyBytes, ObjectKeyFlags.SelectPartition);
        }

        internal override ObjectKey ToObjectKey(KeyEncodingResult encodingResult, uint appId)
            => ObjectKey.ObjectKeyForPartitionAccess(appId, BitConverter.ToUInt32(encodingResult.KeyBytes, 0));

        internal override int FromBytes(byte[] keyBytes) => BitConverter.ToInt32(keyBytes, 0);
    }
}
