/*
 * Contract for creating access and ID tokens, validating ID tokens, and building claims for the
 * sign-in session cookie.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    public interface IJwtService
    {
        (string token, long expiresIn) GenerateAccessToken(string userId, string userName, IList<string> roles, string[] scopes, string sessionId, DateTime authTimeUtc);
        string GenerateIdToken(
            string userId,
            string clientId,
            string userName,
            string sessionId,
            DateTime authTimeUtc,
            string nonce
        );

        /// <summary>
        /// Returns the ID token's claims as a principal.
        /// </summary>
        ClaimsPrincipal ValidateIdToken(string idToken);
        /// <summary>
        /// Takes the same user, role, session and auth-time inputs as GenerateAccessToken, minus
        /// scopes.
        /// </summary>
        List<Claim> CreateClaimsForOPSessionCookie(string userId, string userName, IList<string> roles, string sessionId, DateTime authTimeUtc);
    }
}
