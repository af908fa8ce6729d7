using System;
using System.Collections.Generic;
using Aldator.Client.Net;

namespace Aldator.Client.KeyEncoding
{
    /// <summary>
    /// Inline keys for integer and Guid key types: byte 4 holds the KeyType and the value's
    /// little-endian bytes end the 32 key bytes.
    /// </summary>
    public sealed class DefaultKeyEncoder<T> : KeyEncoder<T>
    {
        private static readonly Dictionary<Type, KeyType> s_keyTypes = new Dictionary<Type, KeyType>
        {
            { typeof(sbyte), KeyType.Int8 }, { typeof(byte), KeyType.UInt8 },
            { typeof(short), KeyType.Int16 }, { typeof(ushort), KeyType.UInt16 },
            { typeof(int), KeyType.Int32 }, { typeof(uint), KeyType.UInt32 },
            { typeof(long), KeyType.Int64 }, { typeof(ulong), KeyType.UInt64 },
            { typeof(Guid), KeyType.Guid }
        };

        private readonly KeyType _keyType;

        private DefaultKeyEncoder(KeyType keyType)
        {
            _keyType = keyType;
        }

        /// <summary>
        /// The encoder for T: a <see cref="StringKeyEncoder"/> keeping up to keystringCacheSize key
        /// strings for string keys, an inline encoder for integers and Guid, null for other types.
        /// </summary>
        public static KeyEncoder<T> CreateDefaultEncoder(int keystringCacheSize)
        {
            if (typeof(T) == typeof(string))
            {
                return (KeyEncoder<T>)(object)new StringKeyEncoder(keystringCacheSize);
            }
            return s_keyTypes.TryGetValue(typeof(T), out var keyType) ? new DefaultKeyEncoder<T>(keyType) : null;
        }

        internal override KeyEncodingResult Encode(T key)
        {
            byte[] value = key switch
            {
                Guid guid => guid.ToByteArray(),
                sbyte v => new[] { (byte)v },
                byte v => new[] { v },
                short v => BitConverter.GetBytes(v),
                ushort v => BitConverter.GetBytes(v),
                int v => BitConverter.GetBytes(v),
                uint v => BitConverter.GetBytes(v),
                long v => BitConverter.GetBytes(v),
                _ => BitConverter.GetBytes((ulong)(object)key)
            };
            var keyBytes = new byte[ObjectKey.KeyLength];
            keyBytes[4] = (byte)_keyType;
            value.CopyTo(keyBytes, ObjectKey.KeyLength - value.Length);
            return new KeyEncodingResult(keyBytes, ObjectKeyFlags.UseExtendedId | ObjectKeyFlags.TypedKey);
        }

        internal override T FromBytes(byte[] keyBytes)
        {
            object value = _keyType switch
            {
                KeyType.Int8 => (sbyte)keyBytes[31],
                KeyType.UInt8 => keyBytes[31],
                KeyType.Int16 => BitConverter.ToInt16(keyBytes, 30),
                KeyType.UInt16 => BitConverter.ToUInt16(keyBytes, 30),
                KeyType.Int32 => BitConverter.ToInt32(keyBytes, 28),
                KeyType.UInt32 => BitConverter.ToUInt32(keyBytes, 28),
                KeyType.Int64 => BitConverter.ToInt64(keyBytes, 24),
                KeyType.UInt64 => BitConverter.ToUInt64(keyBytes, 24),
                _ => new Guid(new ReadOnlySpan<byte>(keyBytes, 16, 16))
            };
            return (T)value;
        }
    }
}
