/*
 * Encrypts a password into a version 1 ProtectedSecret with AES-256-GCM and a fresh random nonce,
 * and decrypts it again; a wrong key or a changed field fails the tag check.
 */
using System.Security.Cryptography;
using System.Text;

namespace Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;

public static class Encrypter
{
    private const int NonceSize = 12;

    private const int TagSize = 16;

    public static ProtectedSecret Encrypt(string plainText, string keyId, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(plainText);

        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        byte[] cipherBytes = new byte[plainBytes.Length];
        byte[] tag = new byte[TagSize];

        try
        {
            using AesGcm aes = new(key, TagSize);
            aes.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }

        return new ProtectedSecret
        {
            Version = 1,
            KeyId = keyId,
            Nonce = Convert.ToBase64String(nonce),
            CipherText = Convert.ToBase64String(cipherBytes),
            Tag = Convert.ToBase64String(tag)
        };
    }

    public static string Decrypt(ProtectedSecret secret, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(secret);

        byte[] cipherBytes = Convert.FromBase64String(secret.CipherText);
        byte[] tag = Convert.FromBase64String(secret.Tag);
        byte[] plainBytes = new byte[cipherBytes.Length];

        try
        {
            using AesGcm aes = new(key, TagSize);
            aes.Decrypt(Convert.FromBase64String(secret.Nonce), cipherBytes, tag, plainBytes);

            return Encoding.UTF8.GetString(plainBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }
    }
}
