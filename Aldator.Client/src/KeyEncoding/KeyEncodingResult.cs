using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// An encoded key: the 32 key bytes and flags of its ObjectKey and, for string keys, the
    /// encoded key string the grid keeps beside the object.
    /// </summary>
    internal readonly struct KeyEncodingResult
    {
        public KeyEncodingResult(byte[] keyBytes, ObjectKeyFlags flags, byte[] encodedKeyString = null)
        {
            KeyBytes = keyBytes;
            Flags = flags;
            EncodedKeyString = encodedKeyString;
        }

        public byte[] KeyBytes { get; }

        public ObjectKeyFlags Flags { get; }

        public byte[] EncodedKeyString { get; }
    }
}
