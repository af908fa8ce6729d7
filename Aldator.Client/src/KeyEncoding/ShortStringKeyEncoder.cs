using System.Text;
using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// String keys of up to 26 UTF-8 bytes, held inline in the key bytes (byte 5 = length, bytes
    /// 6 on = UTF-8), so keys are read back without a key string.
    /// </summary>
    public class ShortStringKeyEncoder : KeyEncoder<string>
    {
        internal override KeyEncodingResult Encode(string key)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(key);
            var keyBytes = new byte[ObjectKey.KeyLength];
            keyBytes[4] = (byte)KeyType.ShortString;
            keyBytes[5] = (byte)utf8.Length;
            utf8.CopyTo(keyBytes, 6);
            return new KeyEncodingResult(keyBytes, ObjectKeyFlags.UseExtendedId | ObjectKeyFlags.TypedKey);
        }

        internal override string FromBytes(byte[] keyBytes) => Encoding.UTF8.GetString(keyBytes, 6, keyBytes[5]);
    }
}
