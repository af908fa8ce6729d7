/*
 * Authenticates a client at the token endpoint according to the TokenEndpointAuthMethod stored on
 * its IdentityClient. Public clients with "none" pass without checks. private_key_jwt clients must
 * send a JWT-bearer client_assertion that is signed by a key from the client's JWKS, issued by and
 * about the client ID, and addressed to this server's token endpoint. Failures are logged and
 * returned as false, except an exception during the JWKS fetch after cancellation was requested,
 * which propagates.
 */
using System.Net.Http;
using System.Security.Claims;
using Aldator.Modules.WebService.Api.Services;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

namespace Aldator.Modules.WebService.ServiceLayer.Auth;

public class OAuthClientAuthenticatorService : IOAuthClientAuthenticatorService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OAuthClientAuthenticatorService> _logger;
    private readonly string _externalTokenEndpoint = "";

    public OAuthClientAuthenticatorService(
        IConfiguration configuration,
        HttpClient httpClient,
        ILogger<OAuthClientAuthenticatorService> logger)
    {
        _configuration = configuration;
        _httpClient = httpClient;
        _logger = logger;
        // Expected audience: the configured issuer with "/token" appended, which the assertion's
        // aud must equal.
        _externalTokenEndpoint = configuration["Security:Authentication:ValidIssuer"] + "/token";
    }

    public async Task<bool> AuthenticateAsync(
        IdentityClient client,
        TokenRequest request,
        CancellationToken cancellationToken = default)
    {
        // Any other value, including null, falls to default and fails.
        switch (client.TokenEndpointAuthMethod)
        {
            case "none":
                // not confidential, no secret to validate
                return true;

            case "private_key_jwt":
                return await ValidatePrivateKeyJwtAsync(client, request, cancellationToken);

            default:
                return false;
        }
    }

    private async Task<bool> ValidatePrivateKeyJwtAsync(
        IdentityClient client,
        TokenRequest request,
        CancellationToken cancellationToken)
    {
        // Must match the JWT-bearer assertion type URN exactly.
        if (request.ClientAssertionType !=
            "urn:ietf:params:oauth:client-assertion-type:jwt-bearer")
        {
            _logger.LogWarning("Invalid client_assertion_type: {Type}", request.ClientAssertionType);
            return false;
        }

        if (string.IsNullOrWhiteSpace(request.ClientAssertion))
        {
            _logger.LogWarning("client_assertion is missing.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(client.JwksUri))
        {
            _logger.LogWarning("CIMD client has no jwks_uri.");
            return false;
        }

        // Checks the algorithm stored on the client, the same rule FetchAndParseAsync applied when
        // building it.
        if (!string.Equals(client.TokenEndpointAuthSigningAlg, "RS256", StringComparison.Ordinal))
        {
            _logger.LogWarning("Unsupported signing algorithm configured for client: {Alg}",
              client.TokenEndpointAuthSigningAlg);

            return false;
        }

        _logger.LogInformation("Retrieving client JWKS from {JwksUri}", client.JwksUri);

        JsonWebKeySet jwks;
        // If cancellation has been requested, the filter on the catch lets the exception
        // propagate; otherwise any fetch or parse error becomes false.
        try
        {
            // The JWKS is downloaded on every authentication; nothing here caches it.
            var jwksJson = await _httpClient.GetStringAsync(client.JwksUri, cancellationToken);
            jwks = new JsonWebKeySet(jwksJson);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(
                ex,
                "Failed to retrieve or parse JWKS from {JwksUri} for client {ClientId}",
                client.JwksUri,
                client.ClientId);

            return false;
        }

        // ValidIssuer is the client ID, so iss must be the client's own URL. exp is required and
        // checked with one minute of skew, and only keys from the fetched JWKS can verify the
        // signature.
        var validationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = client.ClientId,

            ValidateAudience = true,
            ValidAudience = _externalTokenEndpoint,

            ValidateLifetime = true,
            RequireExpirationTime = true,

            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = jwks.Keys,

            RequireSignedTokens = true,
            ClockSkew = TimeSpan.FromMinutes(1)
        };
        try
        {
            // Keeps short claim names, so "sub" is found under "sub" below rather than under a
            // remapped type.
            var handler = new JwtSecurityTokenHandler
            {
                MapInboundClaims = false
            };

            // Rejects strings that are not well-formed JWTs before ReadJwtToken is called.
            if (!handler.CanReadToken(request.ClientAssertion))
            {
                _logger.LogWarning("Unable to parse private_key_jwt assertion.");
                return false;
            }

            // Read without validation only to get the kid for the key check and the logs; nothing
            // from it decides success.
            var unvalidatedJwt = handler.ReadJwtToken(request.ClientAssertion);
            _logger.LogInformation(
                "Retrieved {Count} signing keys. Assertion kid={Kid}",
                jwks.Keys.Count,
                unvalidatedJwt.Header.Kid);

            // Ordinal kid match. A miss returns here with a log listing the available kids,
            // instead of failing later in signature validation.
            if (jwks.Keys.FirstOrDefault(k =>
                string.Equals(k.Kid, unvalidatedJwt.Header.Kid, StringComparison.Ordinal)) is null)
            {
                _logger.LogWarning(
                    "No JWKS key matches assertion kid {Kid}. Available kids: {Kids}",
                    unvalidatedJwt.Header.Kid,
                    string.Join(", ", jwks.Keys.Select(k => k.Kid)));

                return false;
            }
            _logger.LogInformation(
                "private_key_jwt header: alg={Alg}, kid={Kid}",
                unvalidatedJwt.Header.Alg,
                unvalidatedJwt.Header.Kid);

            _logger.LogInformation(
                "private_key_jwt claims: iss={Issuer}, sub={Subject}, aud={Audience}, exp={Exp}, jti={Jti}",
                unvalidatedJwt.Issuer,
                unvalidatedJwt.Subject,
                string.Join(", ", unvalidatedJwt.Audiences),
                unvalidatedJwt.Payload.Expiration,
                unvalidatedJwt.Id);

            // Throws a SecurityTokenException subtype on a bad signature, issuer, audience or
            // lifetime, which the first catch handles.
            var principal = handler.ValidateToken(
                request.ClientAssertion,
                validationParameters,
                out _);

            // sub must equal the client ID exactly; together with the issuer check, the assertion
            // must be made by the client about itself.
            var tokenClientId = principal.FindFirst("sub")?.Value;

            if (!string.Equals(tokenClientId, client.ClientId, StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    $"Principal.FindFirst(\"sub\")?.Value is: {tokenClientId}. " +
                    $"It doesn't match the client ID: {client.ClientId}.");
                return false;
            }

            return true;
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning(
                ex,
                "private_key_jwt validation failed for client {ClientId}: {Message}",
                client.ClientId,
                ex.Message);

            return false;
        }
        catch (Exception ex)
        {
            // Any other exception is logged as an error and still yields false.
            _logger.LogError(
                ex,
                "Unexpected error validating private_key_jwt for client {ClientId}",
                client.ClientId);

            return false;
        }
    }
}
