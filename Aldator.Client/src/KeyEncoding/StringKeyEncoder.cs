using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Default encoder for string keys of any length: the key bytes are the SHA-256 hash of the
    /// UTF-8 key, and the UTF-8 key string is sent with each put so keys can be read back.
    /// </summary>
    public class StringKeyEncoder : KeyEncoder<string>
    {
        private readonly ConcurrentDictionary<ObjectKey, string> _keystrings = new ConcurrentDictionary<ObjectKey, string>();
        private readonly int _keystringCacheSize;

        /// <param name="keystringCacheSize">How many key strings read from the grid are kept.</param>
        public StringKeyEncoder(int keystringCacheSize = 0)
        {
            _keystringCacheSize = keystringCacheSize;
        }

        private protected virtual Encoding KeystringEncoding => Encoding.UTF8;

        private protected virtual ObjectKeyFlags Flags => ObjectKeyFlags.UseExtendedId | ObjectKeyFlags.TypedKey | ObjectKeyFlags.HasKeyString;

        private protected virtual byte[] ToKeyBytes(byte[] hash) => hash;

        internal override KeyEncodingResult Encode(string key)
        {
            byte[] keystring = KeystringEncoding.GetBytes(key);
            return new KeyEncodingResult(ToKeyBytes(SHA256.HashData(keystring)), Flags, keystring);
        }

        internal override string FromBytes(byte[] keyBytes)
            => throw new NotSupportedException("String keys are hashed and are read back with GetKeystring.");

        internal override bool IsStringEncoder => true;

        internal override string GetKeystring(ObjectKey key, Store store)
            => _keystrings.TryGetValue(key, out var keystring) ? keystring : Remember(key, store.ReadKeystring(key));

        internal override async Task<string> GetKeystringAsync(ObjectKey key, Store store)
            => _keystrings.TryGetValue(key, out var keystring) ? keystring : Remember(key, await store.ReadKeystringAsync(key).ConfigureAwait(false));

        /// <summary>
        /// Decodes the key string read from the grid (null when it is not there) and keeps it while
        /// the cache has room; a full cache is emptied.
        /// </summary>
        private string Remember(ObjectKey key, ReadResponse response)
        {
            if (response.ErrorCode != ErrorCode.Success || response.ObjectData == null)
            {
                return null;
            }

            string keystring = KeystringEncoding.GetString(response.ObjectData);
            if (_keystringCacheSize > 0)
            {
                if (_keystrings.Count >= _keystringCacheSize)
                {
                    _keystrings.Clear();
                }
                _keystrings[key] = keystring;
            }
            return keystring;
        }
    }
}
