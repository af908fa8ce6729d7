/*
 * Loads the signing certificate for a configured identity client when constructed and exposes its
 * RSA private key as signing credentials and its public half as a JWK. The constructor runs
 * Initialize, so the properties are settled before any method is called. If no client matches the
 * id, Key, Certificate and SigningCredentials stay null.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Aldator.Modules.WebService.ServiceLayer.Auth;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Aldator.Modules.WebService.Api.Services;

public class RsaKeyService : IRsaKeyService
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly IIdentityClients _identityClients;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _hostEnvironment;
    public RsaSecurityKey Key { get; private set; }
    public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; private set; }
    public SecurityKey PublicKey { get => new X509SecurityKey(Certificate); }
    public SigningCredentials SigningCredentials { get; private set; }
    /// <summary>
    /// Fallback client id, used again when the configuration key is missing.
    /// </summary>
    string _clientId = "ACService";

    public RsaKeyService(Microsoft.Extensions.Configuration.IConfiguration config, IIdentityClients identityClients, Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment)
    {
        _config = config;
        _identityClients = identityClients;
        _hostEnvironment = hostEnvironment;
        Initialize();
    }

    void Initialize()
    {
        _clientId = _config.GetValue<string>("Security:Authentication:ClientId") ?? "ACService";
        var idClient = _identityClients.Get(_clientId);
        if (idClient != null)
        {
            // CertPath is resolved against the content root; a rooted CertPath or an empty root
            // leaves it as given.
            var certificateFilePath = Path.Combine(_hostEnvironment.ContentRootPath ?? "", idClient.CertPath);
            var password = idClient.CertPassword; 
            // A password such as env:CERT_PW is replaced by the value of environment variable
            // CERT_PW; any other value is used as written.
            if (!string.IsNullOrEmpty(password) && password.StartsWith("env:"))
            {
                var envVarName = password.Substring(4);
                password = Environment.GetEnvironmentVariable(envVarName);
            }
            // EphemeralKeySet keeps the private key in memory instead of persisting it, and
            // Exportable allows its parameters to be exported.
            Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateFilePath, password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet |
                      System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                      System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
            
            var rsa = Certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("Certificate has no RSA private key");
            var key = new RsaSecurityKey(rsa);
            // The key id is the base64url form of the certificate's SHA-1 hash, so the JWK built
            // from this key carries the same id.
            key.KeyId = Base64UrlEncoder.Encode(Certificate.GetCertHash());
            Key = key;
            SigningCredentials = new X509SigningCredentials(Certificate, "RS256");
        }
    }

    public SigningCredentials GetSigningCredentials()
    {
        return new SigningCredentials(Key, "RS256");
    }

    public JsonWebKey GetPublicJwk()
    {
        // Exporting without private parameters keeps only modulus and exponent, so the JWK holds
        // no private material.
        var publicKey = new RsaSecurityKey(Key.Rsa.ExportParameters(false)) { KeyId = Key.KeyId };
        return JsonWebKeyConverter.ConvertFromRSASecurityKey(publicKey);
    }
}
