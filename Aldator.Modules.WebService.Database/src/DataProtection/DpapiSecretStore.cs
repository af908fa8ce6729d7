/*
 * Keeps a key in a file under ProgramData, encrypted by DPAPI for the local machine.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _path;

    private DpapiSecretStore(string path)
    {
        _path = path;
    }

    public static DpapiSecretStore CreateKeyStore(string keyId)
    {
        return new DpapiSecretStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AldaTor Software", "WebService.Api", "Keys", $"{keyId}.key"));
    }

    public bool Exists => File.Exists(_path);

    public byte[] Load()
    {
        return Exists
            ? ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.LocalMachine)
            : null;
    }

    public void Save(byte[] secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, ProtectedData.Protect(secret, null, DataProtectionScope.LocalMachine));
    }
}
