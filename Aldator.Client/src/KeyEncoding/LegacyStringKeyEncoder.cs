using System;
using System.Text;
using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// String keys in the legacy form: the object id is the first 16 bytes of the SHA-256 hash of
    /// the UTF-16 key (no extended id), and the key string kept by the grid is UTF-16.
    /// </summary>
    public class LegacyStringKeyEncoder : StringKeyEncoder
    {
        private protected override Encoding KeystringEncoding => Encoding.Unicode;

        private protected override ObjectKeyFlags Flags => ObjectKeyFlags.HasKeyString;

        private protected override byte[] ToKeyBytes(byte[] hash)
        {
            var keyBytes = new byte[ObjectKey.KeyLength];
            Array.Copy(hash, keyBytes, 16);
            return keyBytes;
        }
    }
}
