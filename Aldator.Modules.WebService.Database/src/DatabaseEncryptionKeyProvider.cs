/*
 * Caches AES-256 keys by KeyId in memory and loads each one on first use from the host store:
 * DpapiSecretStore on Windows, SystemdCredsSecretStore on Linux, and none on other systems. All
 * cache access runs under one lock. GetKey hands out clones so callers can zero their copy. Every
 * path that drops a cached key (replacement, Remove, Clear, Dispose) zeroes it first. StoreKey
 * writes to the host store before it updates the cache.
 */
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.DatabaseConfiguration;

public sealed class DatabaseEncryptionKeyProvider : IDatabaseEncryptionKeyProvider, IDisposable
{
    /// <summary>
    /// 32 bytes = 256 bits, the only key length accepted on load or store.
    /// </summary>
    private const int Aes256KeySize = 32;

    /// <summary>
    /// The ordinal comparer matches KeyIds only with identical case, so upper-case and lower-case
    /// forms of the same GUID would be cached as separate entries.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys =
                new Dictionary<string, byte[]>(StringComparer.Ordinal);

    private readonly object _sync = new();

    public byte[] GetKey(string keyId)
    {
        ValidateKeyId(keyId);

        lock (_sync)
        {
            // Loading happens inside the lock, so two threads asking for the same new KeyId load
            // it once; a failed load throws and caches nothing.
            if (!_keys.TryGetValue(keyId, out var key))
            {
                key = LoadKey(keyId);
                _keys.Add(keyId, key);
            }

            // A clone is returned so the caller can zero or change it without touching the cached
            // bytes.
            return (byte[])key.Clone();
        }
    }

    public void StoreKey(string keyId, byte[] key)
    {
        ValidateKeyId(keyId);
        ValidateKey(key);

        lock (_sync)
        {
            // The key is persisted before the cache is touched; if Save throws, the cache keeps
            // its old entry.
            if (OperatingSystem.IsWindows())
            {
                DpapiSecretStore
                    .CreateKeyStore(keyId)
                    .Save(key);
            }
            else if (OperatingSystem.IsLinux())
            {
                SystemdCredsSecretStore
                    .CreateKeyStore(keyId)
                    .Save(key);
            }
            else
            {
                throw new PlatformNotSupportedException(
                    "Database encryption-key storage is supported only on Windows and Linux.");
            }

            // The cache keeps its own copy, so later changes to the caller's array don't reach it.
            var copy = (byte[])key.Clone();

            // A replaced key is zeroed before its entry is dropped.
            if (_keys.Remove(keyId, out var existingKey))
            {
                CryptographicOperations.ZeroMemory(existingKey);
            }

            _keys.Add(keyId, copy);
        }
    }

    public void Remove(string keyId)
    {
        ValidateKeyId(keyId);

        lock (_sync)
        {
            if (_keys.Remove(keyId, out var key))
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            foreach (var key in _keys.Values)
            {
                CryptographicOperations.ZeroMemory(key);
            }

            // Values are zeroed before the dictionary is emptied; a GetKey after Clear reloads the
            // key from the host store.
            _keys.Clear();
        }
    }

    public void Dispose()
    {
        Clear();
    }

    private static byte[] LoadKey(string keyId)
    {
        byte[]? key;

        if (OperatingSystem.IsWindows())
        {
            key = DpapiSecretStore.CreateKeyStore(keyId).Load();
        }
        else if (OperatingSystem.IsLinux())
        {
            key = SystemdCredsSecretStore.CreateKeyStore(keyId).Load();
        }
        else
        {
            throw new PlatformNotSupportedException(
                "Database encryption-key storage is supported only on Windows and Linux.");
        }

        // A null from the store means no key exists for this KeyId on this host.
        if (key == null)
        {
            throw new InvalidOperationException(
                $"Database encryption key '{keyId}' was not found on this host.");
        }

        if (key.Length != Aes256KeySize)
        {
            // A key of the wrong length is wiped before the throw, so the rejected bytes aren't
            // left in memory.
            CryptographicOperations.ZeroMemory(key);

            throw new CryptographicException(
                $"Database encryption key '{keyId}' has an invalid length. Expected {Aes256KeySize} bytes.");
        }

        return  key;
    }

    private static void ValidateKeyId(string keyId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);

        // The "N" format means exactly 32 hex digits with no hyphens or braces, so a hyphenated
        // GUID is rejected.
        if (!Guid.TryParseExact(keyId, "N", out _))
        {
            throw new ArgumentException(
                $"Invalid database encryption KeyId '{keyId}'.",
                nameof(keyId));
        }
    }

    private static void ValidateKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (key.Length != Aes256KeySize)
        {
            throw new ArgumentException(
                $"AES-256 requires a {Aes256KeySize}-byte key.",
                nameof(key));
        }
    }
}
