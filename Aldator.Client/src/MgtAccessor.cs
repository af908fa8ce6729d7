using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Client.KeyEncoding;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;

namespace Aldator.Client
{
    /// <summary>
    /// Supports grid management operations that can be called from the Admin tools and other management services.
    /// </summary>
    public class MgtAccessor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MgtAccessor"/> class.
        /// </summary>
        /// <param name="conn">The connection.</param>
        public MgtAccessor(GridConnection conn)
        {
            _conn = conn ?? throw new ArgumentNullException(nameof(conn));
            _store = _conn.Store;
        }

        /// <summary>
        /// Queries for all of the keys in the grid.
        /// This is most useful when there is a small number of objects in the grid.
        /// This is an async version of the QueryAllKeys method.
        /// </summary>
        /// <param name="appId">The application id to perform the query on.</param>
        /// <returns>A task that will resolve to wait for the query to return a list of keys.</returns>
        public async Task<IReadOnlyList<ObjectKey>> QueryAllKeysAsync(uint appId)
        {
             return await _store.QueryAsync(appId, null);
        }

        /// <summary>
        /// Queries for all of the keys in the grid.
        /// This is most useful when there is a small number of objects in the grid.
        /// </summary>
        /// <param name="appId">The application id to perform the query on.</param>
        /// <returns>The list of keys.</returns>
        public IReadOnlyList<ObjectKey> QueryAllKeys(uint appId)
        {
            return _store.Query(appId, null);
        }

        /// <summary>
        /// Asynchronously clears/empties an SDS application.
        /// This call may return errros if the application is part of a failover/recovery cluster.
        /// On a failover client, that would be if the cluster does not have acting primaries.
        /// This call only clears the data that is in memory, it does not wait for the data to be flushed to disk.
        /// </summary>
        /// <param name="appId">The target application Id.</param>
        /// <returns>An awaitable Task.</returns>
        /// <exception cref="AldatorException">If unexpected errors happen.</exception>
        public async Task ClearAsync(uint appId)
        {
            ClearResponse cleared = await _store.ClearAsync(appId).ConfigureAwait(false);

            if (cleared.ErrorCode != ErrorCode.Success)
            {
                throw AldatorException.GetException("clear cache", (int)cleared.ErrorCode, string.Empty);
            }
        }

        /// <summary>
        /// Asynchronously deletes an object on the grid.
        /// </summary>
        /// <param name="key">The key of the object to delete.</param>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        /// <returns>An awaitable Task.</returns>
        public async Task DeleteAsync(ObjectKey key)
        {
            var removed = await _store.RemoveAsync(key, VersionToken.Empty, LockToken.Empty, RemoveFlags.None, CancellationToken.None).ConfigureAwait(false);

            if (removed.ErrorCode != ErrorCode.Success && removed.ErrorCode != ErrorCode.ObjectNotFound)
            {
                throw AldatorException.GetException("delete", (int)removed.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Deletes an object on the grid.
        /// </summary>
        /// <param name="key">The key of the object to delete.</param>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public void Delete(ObjectKey key)
        {
            var removed = _store.Remove(key, VersionToken.Empty, LockToken.Empty, RemoveFlags.None, CancellationToken.None);

            if (removed.ErrorCode != ErrorCode.Success && removed.ErrorCode != ErrorCode.ObjectNotFound)
            {
                throw AldatorException.GetException("delete", (int)removed.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Asynchronously reads an object through its management key.
        /// </summary>
        /// <param name="key">The object key.</param>
        /// <returns>Will return a task that has the ObjectData as the result.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public async Task<byte[]> ReadObjectAsync(ObjectKey key)
        {
            var mgtObjectKey = key.ToManagementKey();

            var readResult = await _store.ReadAsync(mgtObjectKey, LockToken.Empty, VersionToken.Empty,
                                                ReadFlags.None, null, null, CancellationToken.None).ConfigureAwait(false);

            switch (readResult.ErrorCode)
            {
                case ErrorCode.Success:
                    return readResult.ObjectData;

                // If the object is not found, then just return null
                case ErrorCode.ObjectNotFound:
                    return null;

                default:
                    throw new AldatorException("read", (int)readResult.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// ReadObjectMetadataAsync(ObjectKey) version of ReadObjectMetadata.  This method will read an the object metadata from the management service.
        /// </summary>
        /// <param name="key">The object key.</param>
        /// <returns>Will return a task that has object metadata as the result.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public async Task<ObjectMetadata> ReadObjectMetadataAsync(ObjectKey key)
        {
            var mgtObjectKey = key.ToManagementKey();

            var metadataResult = await _store.GetMetadataAsync(mgtObjectKey, CancellationToken.None).ConfigureAwait(false);

            switch (metadataResult.ErrorCode)
            {
                case ErrorCode.Success:
                    return new ObjectMetadata(metadataResult.SydavanObjMetadata, metadataResult.AdditionalParentKeys, _store);

                // If the object is not found, then just return null
                case ErrorCode.ObjectNotFound:
                    return null;

                default:
                    throw new AldatorException("read metadata", (int)metadataResult.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// This method will read an the object metadata from the management service.
        /// </summary>
        /// <param name="key">The object key.</param>
        /// <returns>Will return object metadata as the result.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public ObjectMetadata ReadObjectMetadata(ObjectKey key)
        {
            var mgtObjectKey = key.ToManagementKey();
            var metadataResult = _store.GetMetadata(mgtObjectKey, CancellationToken.None);

            switch (metadataResult.ErrorCode)
            {
                case ErrorCode.Success:
                    return new ObjectMetadata(metadataResult.SydavanObjMetadata, metadataResult.AdditionalParentKeys, _store);

                // If the object is not found, then just return null
                case ErrorCode.ObjectNotFound:
                    return null;

                default:
                    throw new AldatorException("read metadata", (int)metadataResult.ErrorCode, key.ToString());
            }
        }

        /// <summary>
        /// Computes a string representation of the ObjectKey. For session, guid, and keystring keys this
        /// will produce the same string that can be passed to code that accepts string object identifiers.
        /// For inline keys the string may not be the same string passed by the client. In that case it
        /// should be treated as read-only and read using this method for ReadObjectMetadata. If this method
        /// returns null it indicates that the key uses an unsupported inline key type and the key should
        /// be treated as opaque by management applications.
        /// </summary>
        /// <param name="key">The key to convert.</param>
        /// <returns>The string identifier for the key.</returns>
        public Task<string> GetFriendlyKeyAsync(ObjectKey key)
        {
            string result = null;

            if ((key.Flags & ObjectKeyFlags.Session) != 0 && (key.Flags & ObjectKeyFlags.UseExtendedId) == 0)
            {
                // Legacy key, just return the legacy string
                result = key.ToLegacySessionId();
            }
            else if (key.HasKeyString)
            {
                // Key string
                return (key.Flags & ObjectKeyFlags.TypedKey) != 0 ? ReadUtf8KeystringAsync(key) : ReadUtf16KeystringAsync(key);
            }
            else if (key.IsTypedKey)
            {
                result = DecodeTypedInlineKey(key);
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Computes a string representation of the ObjectKey. For session, guid, and keystring keys this
        /// will produce the same string that can be passed to code that accepts string object identifiers.
        /// For inline keys the string may not be the same string passed by the client. In that case it
        /// should be treated as read-only and read using this method for ReadObjectMetadata. If this method
        /// returns null it indicates that the key uses an unsupported inline key type and the key should
        /// be treated as opaque by management applications.
        /// </summary>
        /// <param name="key">The key to convert.</param>
        /// <returns>The string identifier for the key.</returns>
        public string GetFriendlyKey(ObjectKey key)
        {
            string result = null;

            if ((key.Flags & ObjectKeyFlags.Session) != 0 && (key.Flags & ObjectKeyFlags.UseExtendedId) == 0)
            {
                // Legacy key, just return the legacy string
                result = key.ToLegacySessionId();
            }
            else if (key.HasKeyString)
            {
                // Key string
                return (key.Flags & ObjectKeyFlags.TypedKey) != 0 ? ReadUtf8Keystring(key) : ReadUtf16Keystring(key);
            }
            else if (key.IsTypedKey)
            {
                result = DecodeTypedInlineKey(key);
            }

            return result;
        }

        /// <summary>
        /// If the key object is keystring key for a UTF-8 string this method reads the data associated with the
        /// object at the key station.
        /// </summary>
        /// <param name="key">The ObjectKey to use.</param>
        /// <returns>Will return a task that has the ObjectData as the result.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public async Task<string> ReadUtf8KeystringAsync(ObjectKey key)
        {
            if (!key.HasKeyString)
            {
                throw new ArgumentException("ObjectKey does not contain a string key.", nameof(key));
            }

            if ((key.Flags & ObjectKeyFlags.TypedKey) == 0)
            {
                throw new ArgumentException("ObjectKey does not contain a UTF-8 string key.", nameof(key));
            }

            var readResult = await _store.ReadKeystringAsync(key).ConfigureAwait(false);

            if (readResult.ErrorCode == ErrorCode.ObjectNotFound)
            {
                return null;
            }

            if (readResult.ErrorCode != ErrorCode.Success)
            {
                throw new AldatorException("read", (int)readResult.ErrorCode, key.ToString());
            }

            return Encoding.UTF8.GetString(readResult.ObjectData);
        }

        /// <summary>
        /// If the key object is keystring key for a UTF-16 string this method reads the data associated with the
        /// object at the key station.
        /// </summary>
        /// <param name="key">The ObjectKey to use.</param>
        /// <returns>Will return a task that has the ObjectData as the result.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public async Task<string> ReadUtf16KeystringAsync(ObjectKey key)
        {
            if (!key.HasKeyString)
            {
                throw new ArgumentException("ObjectKey does not contain a string key.", nameof(key));
            }

            if ((key.Flags & ObjectKeyFlags.TypedKey) != 0)
            {
                throw new ArgumentException("ObjectKey does not contain a UTF-16 string key.", nameof(key));
            }

            var readResult = await _store.ReadKeystringAsync(key).ConfigureAwait(false);

            if (readResult.ErrorCode == ErrorCode.ObjectNotFound)
            {
                return null;
            }

            if (readResult.ErrorCode != ErrorCode.Success)
            {
                throw new AldatorException("read", (int)readResult.ErrorCode, key.ToString());
            }

            return Encoding.Unicode.GetString(readResult.ObjectData);
        }

        /// <summary>
        /// If the key object is keystring key for a UTF-8 string this method reads the data associated with the
        /// object at the key station.
        /// </summary>
        /// <param name="key">The ObjectKey to use.</param>
        /// <returns>The key string.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public string ReadUtf8Keystring(ObjectKey key)
        {
            if (!key.HasKeyString)
            {
                throw new ArgumentException("ObjectKey does not contain a string key.", nameof(key));
            }

            if ((key.Flags & ObjectKeyFlags.TypedKey) == 0)
            {
                throw new ArgumentException("ObjectKey does not contain a UTF-8 string key.", nameof(key));
            }

            var readResult = _store.ReadKeystring(key);

            if (readResult.ErrorCode == ErrorCode.ObjectNotFound)
            {
                return null;
            }

            if (readResult.ErrorCode != ErrorCode.Success)
            {
                throw new AldatorException("read", (int)readResult.ErrorCode, key.ToString());
            }

            return Encoding.UTF8.GetString(readResult.ObjectData);
        }

        /// <summary>
        /// If the key object is keystring key for a UTF-16 string this method reads the data associated with the
        /// object at the key station.
        /// </summary>
        /// <param name="key">The ObjectKey to use.</param>
        /// <returns>The key string.</returns>
        /// <exception cref="AldatorException">This is the base class used to create all Aldator exceptions.</exception>
        public string ReadUtf16Keystring(ObjectKey key)
        {
            if (!key.HasKeyString)
            {
                throw new ArgumentException("ObjectKey does not contain a string key.", nameof(key));
            }

            if ((key.Flags & ObjectKeyFlags.TypedKey) != 0)
            {
                throw new ArgumentException("ObjectKey does not contain a UTF-16 string key.", nameof(key));
            }

            var readResult = _store.ReadKeystring(key);

            if (readResult.ErrorCode == ErrorCode.ObjectNotFound)
            {
                return null;
            }

            if (readResult.ErrorCode != ErrorCode.Success)
            {
                throw new AldatorException("read", (int)readResult.ErrorCode, key.ToString());
            }

            return Encoding.Unicode.GetString(readResult.ObjectData);
        }

        String DecodeTypedInlineKey(ObjectKey key)
        {
            var bytes = key.ManagedKeyBytes;
            var keyType = (KeyType)bytes[4];

            switch (keyType)
            {
                case KeyType.None:
                    return null;
                case KeyType.Int8:
                    sbyte sb = unchecked((sbyte)bytes[31]);
                    return sb.ToString();
                case KeyType.UInt8:
                    return bytes[31].ToString();
                case KeyType.Int16:
                    Int16 i16 = BitConverter.ToInt16(bytes, 30);
                    return i16.ToString();
                case KeyType.UInt16:
                    UInt16 u16 = BitConverter.ToUInt16(bytes, 30);
                    return u16.ToString();
                case KeyType.Int32:
                    Int32 i32 = BitConverter.ToInt32(bytes, 28);
                    return i32.ToString();
                case KeyType.UInt32:
                    UInt32 u32 = BitConverter.ToUInt32(bytes, 28);
                    return u32.ToString();
                case KeyType.Int64:
                    Int64 i64 = BitConverter.ToInt64(bytes, 24);
                    return i64.ToString();
                case KeyType.UInt64:
                    UInt64 u64 = BitConverter.ToUInt64(bytes, 24);
                    return u64.ToString();
                case KeyType.Guid:
                    byte[] guidBytes = new byte[16];
                    Array.Copy(bytes, 16, guidBytes, 0, 16);
                    Guid guid = new Guid(guidBytes);
                    return guid.ToString();
                case KeyType.ShortString:
                    int len = bytes[5];
                    if (len > 26)
                    {
                        return null;
                    }
                    return Encoding.UTF8.GetString(bytes, 6, len);
                default:
                    throw new NotSupportedException($"KeyType {keyType} is not supported.");
            }
        }

        public static string KeyBytesToHexString(ObjectKey key)
        {
            var sb = new StringBuilder(66);
            sb.Append("0x");

            foreach(var b in key.ManagedKeyBytes)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        private GridConnection _conn;
        private Net.Store _store;
    }
}
