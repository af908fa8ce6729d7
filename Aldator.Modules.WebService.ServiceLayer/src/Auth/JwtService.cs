/*
 * Issues and checks the server's JWTs: access tokens, ID tokens, and the claim list for the
 * provider session cookie. Signing credentials are fetched once in the constructor and sign every
 * token, and ValidateIdToken verifies against the same key. Issuer, audience and client id come
 * from configuration; lifetimes come from the matching IdentityClient when one is registered,
 * otherwise one hour for access tokens and five minutes for ID tokens. Each token takes iat from
 * the current clock, while auth_time carries the login time passed in.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Aldator.Modules.WebService.Api.Services;
using Aldator.Modules.WebService.DataLayer.GridModels;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Data;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public class JwtService : IJwtService
    {
        private string _issuer = string.Empty;
        private string _audience = string.Empty;
        private string _clientId = "ACService";

        private const int DefaultsAccessTokenLifetimeSec = 3600; // 1 hour
        private const int DefaultsIdentityTokenLifetime = 300; // 5 minutes

        private TimeSpan _accessTokenLifetimeSec = TimeSpan.FromSeconds(DefaultsAccessTokenLifetimeSec); // 1 hour
        private TimeSpan _identityTokenLifetimeSec = TimeSpan.FromSeconds(DefaultsIdentityTokenLifetime); // 5 minutes
        private readonly IConfiguration _config;
        private readonly IRsaKeyService _rsaKeyService;
        private readonly IIdentityClients _identityClients;

        private readonly SigningCredentials _creds;

        public JwtService(IConfiguration config, IRsaKeyService rsaKeyService, IIdentityClients identityClients)
        {
            _config = config;
            _rsaKeyService = rsaKeyService;
            _identityClients = identityClients;
           
            // The same credentials object serves every token this instance signs or validates.
            _creds = _rsaKeyService.GetSigningCredentials(); // call once
            Initialize();
        }

        private void Initialize()
        {
            _issuer = _config["Security:Authentication:ValidIssuer"] ?? "https://localhost:7701/auth";
            _audience = _config["Security:Authentication:Audience"] ?? "AldaTorActiveCaching";
            _clientId = _config.GetValue<string>("Security:Authentication:ClientId") ?? "ACService";
            // Only the client whose id matches the configured one supplies lifetimes; with none
            // found, the defaults stay.
            var client = _identityClients.Get(_clientId);
            if (client != null)
            {
                // Zero or negative values fall back, so AccessTokenLifetime 0 gives 3600 seconds
                // and 7200 gives two hours.
                _accessTokenLifetimeSec = client.AccessTokenLifetime > 0 ? TimeSpan.FromSeconds(client.AccessTokenLifetime) : TimeSpan.FromSeconds(DefaultsAccessTokenLifetimeSec);
                _identityTokenLifetimeSec = client.IdentityTokenLifetime > 0 ? TimeSpan.FromSeconds(client.IdentityTokenLifetime) : TimeSpan.FromSeconds(DefaultsIdentityTokenLifetime);
            }
        }

        public (string token, long expiresIn) GenerateAccessToken(string userId, string userName, IList<string> roles, string[] scopes, string sessionId, DateTime authTimeUtc)
        {
            var now = DateTime.UtcNow;
            var exp = now.Add(_accessTokenLifetimeSec);

            // An Unspecified time is taken as UTC without shifting, and a Local time is converted,
            // so the epoch values below are UTC.
            if (authTimeUtc.Kind == DateTimeKind.Unspecified) authTimeUtc = DateTime.SpecifyKind(authTimeUtc, DateTimeKind.Utc);
            else if (authTimeUtc.Kind == DateTimeKind.Local) authTimeUtc = authTimeUtc.ToUniversalTime();


            // Name falls back to the user id when no name is given; emails holds a JSON array with
            // the user id, such as ["u1"], tagged JSON_ARRAY.
            var claims = new List<Claim>
                {
                    new Claim("name", userName ?? userId),
                    new Claim("sub", userId),
                    new Claim("sid", sessionId),
                    new Claim("jti", Guid.NewGuid().ToString()),
                    new Claim("iat", EpochTime.GetIntDate(now).ToString(), ClaimValueTypes.Integer64),
                    new Claim("auth_time", EpochTime.GetIntDate(authTimeUtc).ToString(), ClaimValueTypes.Integer64),
                    new Claim("emails",
                    JsonSerializer.Serialize(new[] { userId }), "JSON_ARRAY"),
                };

            // Each role becomes its own ClaimTypes.Role claim.
            claims.AddRange(roles.Select(r => new Claim(ClaimTypes.Role, r)));
            // Scopes are joined with spaces, so ["openid","profile"] becomes "openid profile".
            claims.Add(new Claim("scope", string.Join(' ', scopes)));

            // The positional arguments are notBefore and expires, so nbf is the login time and exp
            // is now plus the lifetime.
            var token = new JwtSecurityToken(
                issuer: _issuer,
                audience: _audience,
                claims: claims,
                authTimeUtc,
                exp,
                _creds
            );

            // expiresIn is the configured lifetime in whole seconds, such as 3600, not the time
            // left until exp.
            return (new JwtSecurityTokenHandler().WriteToken(token), (long)_accessTokenLifetimeSec.TotalSeconds);
        }

        public string GenerateIdToken(string userId, string? clientId, string? userName, string sessionId, DateTime authTimeUtc, string? nonce)
        {
            var now = DateTime.UtcNow;
            var exp = now.Add(_identityTokenLifetimeSec);

            // The audience claim is the client id, and issuer and audience are also passed to the
            // token constructor below.
            var claims = new List<Claim>
                    {
                        new Claim("sub", userId),         // subject
                        new Claim("aud", clientId),              // audience (client_id)
                        new Claim("iss", _issuer),                // issuer
                        new Claim("sid", sessionId),        // session id (optional but nice)
                        new Claim("iat", EpochTime.GetIntDate(now).ToString(), ClaimValueTypes.Integer64),
                        new Claim("auth_time", EpochTime.GetIntDate(authTimeUtc).ToString(), ClaimValueTypes.Integer64),
                        new Claim("name", userName  ?? string.Empty),
                        new Claim("emails",
                        JsonSerializer.Serialize(new[] { userId }), "JSON_ARRAY"),

                    };

            // The nonce is added only when one was supplied, so the client can match it to its
            // request.
            if (nonce != null)
            {
                claims.Add(new Claim("nonce", nonce));
            }

            // As for access tokens, nbf is the login time and exp is now plus the ID token
            // lifetime.
            var token = new JwtSecurityToken(
                issuer: _issuer,
                audience: clientId, // clientId is the OIDC audience (eg"AldaTorActiveCaching")
                claims: claims,
                authTimeUtc,
                exp,
                _creds
            );

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public ClaimsPrincipal? ValidateIdToken(string idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken)) return null;

            var handler = new JwtSecurityTokenHandler();
            // Any audience is accepted; issuer, signature and lifetime are checked, with a
            // one-minute clock skew.
            var validationParams = new TokenValidationParameters
            {
                ValidIssuer = _issuer,
                ValidateIssuer = true,
                ValidateAudience = false, // optional
                ValidateLifetime = true,
                IssuerSigningKey = _creds.Key,
                ValidateIssuerSigningKey = true,
                ClockSkew = TimeSpan.FromMinutes(1)
            };

            // Only blank input returns null here; a token that fails validation makes the handler
            // throw.
            return handler.ValidateToken(idToken, validationParams, out _);
        }

        /// <summary>
        /// Returns claims only, with nothing signed; amr is always "pwd".
        /// </summary>
        public List<Claim> CreateClaimsForOPSessionCookie(string userId, string userName, IList<string> roles, string sessionId, DateTime authTimeUtc)
        {
            var now = DateTime.UtcNow;
            var claims = new List<Claim>
                {
                    new Claim("name", userName ?? userId),
                    new Claim("sub", userId),
                    new Claim("sid", sessionId),
                    new Claim("amr", "pwd"),                       // how they authenticated
                    new Claim("iat", EpochTime.GetIntDate(now).ToString(), ClaimValueTypes.Integer64),
                    new Claim("auth_time", EpochTime.GetIntDate(authTimeUtc).ToString(), ClaimValueTypes.Integer64),
                    new Claim("emails",
                    JsonSerializer.Serialize(new[] { userId }),"JSON_ARRAY"),
                };

            // This URI is the same claim type as ClaimTypes.Role, so roles read the same from the
            // cookie and the access token.
            claims.AddRange(roles.Select(r => new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", r)));
            return claims;
        }
    }
}
