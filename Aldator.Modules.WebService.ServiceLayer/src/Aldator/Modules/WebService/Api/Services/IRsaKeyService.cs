/*
 * Defines the RSA signing material a service exposes: the certificate, its key, signing
 * credentials and a public JSON Web Key.
 */
using Microsoft.IdentityModel.Tokens;

namespace Aldator.Modules.WebService.Api.Services;

public interface IRsaKeyService
{
    SigningCredentials GetSigningCredentials();
    JsonWebKey GetPublicJwk();
    RsaSecurityKey Key { get; }

    System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; }

    /// <summary>
    /// Default body; implementers may supply their own, as RsaKeyService does.
    /// </summary>
    SecurityKey PublicKey { get => new X509SecurityKey(Certificate); }

    SigningCredentials SigningCredentials { get; }
}
