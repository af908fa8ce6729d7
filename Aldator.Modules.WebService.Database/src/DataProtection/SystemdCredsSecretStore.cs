/*
 * Keeps a key as a credential file in systemd's encrypted credential store, encrypted and
 * decrypted by systemd-creds with the host key (and the TPM2 chip where there is one), so only
 * root on this host can read it. The secret passes through the tool's standard input and output,
 * never its command line.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;

[SupportedOSPlatform("linux")]
public sealed class SystemdCredsSecretStore : ISecretStore
{
    public const string CredentialStoreDirectory = "/etc/credstore.encrypted";

    private readonly string _name;

    private SystemdCredsSecretStore(string name)
    {
        _name = name;
    }

    public static SystemdCredsSecretStore CreateKeyStore(string keyId)
    {
        return new SystemdCredsSecretStore($"aldator-db-key-{keyId}");
    }

    private string Path => System.IO.Path.Combine(CredentialStoreDirectory, _name);

    public bool Exists => File.Exists(Path);

    public byte[] Load()
    {
        return Exists ? RunSystemdCreds(null, "decrypt", $"--name={_name}", Path, "-") : null;
    }

    public void Save(byte[] secret)
    {
        Directory.CreateDirectory(CredentialStoreDirectory);
        RunSystemdCreds(secret, "encrypt", $"--name={_name}", "-", Path);
    }

    private static byte[] RunSystemdCreds(byte[] input, params string[] arguments)
    {
        ProcessStartInfo startInfo = new("systemd-creds")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(startInfo)!;
        Task<string> error = process.StandardError.ReadToEndAsync();

        if (input != null)
        {
            process.StandardInput.BaseStream.Write(input);
        }

        process.StandardInput.Close();

        using MemoryStream output = new();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            throw new CryptographicException($"systemd-creds {arguments[0]} failed: {error.Result.Trim()}");
        }

        return output.ToArray();
    }
}
