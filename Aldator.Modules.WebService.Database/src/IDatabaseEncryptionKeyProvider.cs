/*
 * Hands out and keeps the AES-256 keys that protect database passwords, by KeyId.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration;

public interface IDatabaseEncryptionKeyProvider
{
    byte[] GetKey(string keyId);

    void StoreKey(string keyId, byte[] key);

    void Remove(string keyId);

    void Clear();
}
