/*
 * A password encrypted with AES-256-GCM: format version, the id of the key that encrypted it, and
 * nonce, cipher text and tag as Base64.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;

public sealed record ProtectedSecret
{
    public int Version { get; init; }

    public string KeyId { get; init; }

    public string Nonce { get; init; }

    public string CipherText { get; init; }

    public string Tag { get; init; }
}
