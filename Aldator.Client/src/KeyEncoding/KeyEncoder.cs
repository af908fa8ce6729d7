using System;
using System.Threading.Tasks;
using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Turns cache keys into the ObjectKeys the grid stores objects under, and back.
    /// </summary>
    public abstract class KeyEncoder<T>
    {
        internal abstract KeyEncodingResult Encode(T key);

        internal virtual ObjectKey ToObjectKey(KeyEncodingResult encodingResult, uint appId)
            => new ObjectKey(appId, encodingResult.KeyBytes, encodingResult.Flags, 0);

        internal abstract T FromBytes(byte[] keyBytes);

        /// <summary>
        /// True when keys are hashed, so a key is recovered from the key string the grid keeps
        /// (GetKeystring) instead of from its bytes.
        /// </summary>
        internal virtual bool IsStringEncoder => false;

        internal virtual string GetKeystring(ObjectKey key, Store store) => throw new NotSupportedException();

        internal virtual Task<string> GetKeystringAsync(ObjectKey key, Store store) => throw new NotSupportedException();
    }
}
