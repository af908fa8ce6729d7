/*
 * One secret kept by the host's own protection: DPAPI on Windows, systemd credentials on Linux.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;

public interface ISecretStore
{
    bool Exists { get; }

    /// <summary>
    /// Returns null when the secret is not stored on this host.
    /// </summary>
    byte[] Load();

    void Save(byte[] secret);
}
