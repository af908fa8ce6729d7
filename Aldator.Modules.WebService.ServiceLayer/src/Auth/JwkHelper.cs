/*
 * Builds the public JSON Web Key that verifies RS256 signatures from an X.509 certificate's RSA
 * key.
 */
using System;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public static class JwkHelper
    {
        public static JsonWebKey CreateJwkFromCert(X509Certificate2 cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            using RSA rsa = cert.GetRSAPublicKey();
            // Certificates with a non-RSA key are rejected here.
            if (rsa == null)
            {
                throw new InvalidOperationException("Certificate does not contain an RSA public key.");
            }

            var parameters = rsa.ExportParameters(false); // public only

            // Kid is the hex thumbprint and X5t the base64url form of the certificate hash, so
            // both name the same certificate; modulus and exponent are base64url encoded as JWK
            // requires.
            var jwk = new JsonWebKey
            {
                Kty = "RSA",
                Use = "sig",
                Alg = "RS256",
                Kid = cert.Thumbprint,
                N = Base64UrlEncoder.Encode(parameters.Modulus),
                E = Base64UrlEncoder.Encode(parameters.Exponent),
                X5t = Base64UrlEncoder.Encode(cert.GetCertHash())
            };

            return jwk;
        }
    }

}
