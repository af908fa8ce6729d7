using System;
using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Composite string keys: a string key that also selects a partition, taken from its hash
    /// (key bytes 0 to 3 hold the partition number).
    /// </summary>
    public class PartitionObjectStringKeyEncoder : StringKeyEncoder
    {
        private protected override ObjectKeyFlags Flags => base.Flags | ObjectKeyFlags.SelectPartition;

        private protected override byte[] ToKeyBytes(byte[] hash)
        {
            BitConverter.GetBytes(BitConverter.ToUInt32(hash, 0) % RegionMapper.RegionCount).CopyTo(hash, 0);
            return hash;
        }
    }
}
