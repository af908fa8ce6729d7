using System.Text;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Maps keys to one of the grid's 1024 regions and names to ids.
    /// </summary>
    static class RegionMapper
    {
        public const uint RegionCount = 1024;

        /// <summary>
        /// A SelectPartition key names its region in its first four object id bytes; any other key
        /// goes to the region of its hash code, taken without the app id when ignoreKeyAppId is set.
        /// </summary>
        public static unsafe uint GetRegion(ref ObjectKey key, bool ignoreKeyAppId)
        {
            if ((key.Flags & ObjectKeyFlags.SelectPartition) != 0)
            {
                fixed (uint* ids = key.ObjIdInts)
                {
                    return ids[0] % RegionCount;
                }
            }

            var hashKey = ignoreKeyAppId ? ObjectKey.FromFastReadKey(key, 0) : key;
            return (uint)hashKey.GetHashCode() % RegionCount;
        }

        /// <summary>
        /// Cache id of a cache name: a 32-bit FNV-1a hash of its UTF-8 bytes, cut to 28 bits, so
        /// the id is at most <see cref="SystemAppIds.Max"/> and never 0.
        /// </summary>
        public static uint AppNameToAppId(string appName)
        {
            var id = Fnv1a(appName) & SystemAppIds.Max;
            return id == 0 ? 1 : id;
        }

        /// <summary>
        /// Invocation grid id of a grid name: the name's 28-bit hash with a top nibble of 2, so it
        /// never equals a cache id.
        /// </summary>
        public static uint GridNameToId(string igName)
        {
            return (Fnv1a(igName) & 0x0FFFFFFFu) | 0x20000000u;
        }

        private static uint Fnv1a(string name)
        {
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(name))
            {
                hash = unchecked((hash ^ b) * 16777619);
            }

            return hash;
        }
    }
}
