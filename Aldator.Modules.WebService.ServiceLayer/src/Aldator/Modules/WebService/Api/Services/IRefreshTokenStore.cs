/*
 * Declares the refresh-token lifetime settings, a store contract for issuing, looking up,
 * rotating, revoking and deleting refresh tokens, and the token record those operations exchange.
 * RefreshTokenDetails carries both a sliding and an absolute expiry, which IsActive checks against
 * a clock-skew allowance. It also maps itself onto the RefreshToken database entity. Revocation
 * can target one token, a user and client pair, a session id or a whole family.
 */
using Microsoft.EntityFrameworkCore;
using Aldator.Client.QuerySupport;
using Aldator.Modules.WebService.DataLayer;
using Aldator.Modules.WebService.DataLayer.EfIdentity;
using System.Collections;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.Api.Services
{
    public sealed class RefreshTokenOptions
    {
        /// <summary>
        /// Despite the Sec suffix these are TimeSpan durations, not counts of seconds.
        /// </summary>
        public TimeSpan AbsoluteLifetimeSec { get; set; }
        public TimeSpan SlidingLifetimeSec { get; set; }
        /// <summary>
        /// Init-only, so the one-minute default can only be changed when the options object is
        /// created.
        /// </summary>
        public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// The shared static RTOptions default sets both lifetimes to 30 days and keeps the one-minute
    /// skew.
    /// </summary>
    public interface IRefreshTokenStore
    {
        // Security hardening configuration
        public static RefreshTokenOptions RTOptions { get; } = new RefreshTokenOptions() { AbsoluteLifetimeSec = TimeSpan.FromDays(30), SlidingLifetimeSec = TimeSpan.FromDays(30) };

        public Task<RefreshTokenDetails> GenerateRefreshTokenAsync(string userId, string userName, string clientId, IList<string> roles, string[] scopes, string sessionId, DateTime authTime, string? familyId = null);
        Task<bool> StoreAsync(RefreshTokenDetails token);

        Task<RefreshTokenDetails?> GetAsync(string token);

        /// Validates a refresh token. Returns the persisted token on success.
        Task<RefreshTokenDetails?> ValidateAndGetIfNotRevokedAsync(string refreshToken);

        Task<bool> RotateTokensAsync(string currentToken, string newToken, RefreshTokenDetails newTokenDetails);
        /// <summary>
        /// Reports failure through the tuple's ok flag and error text, and returns the new record
        /// on success.
        /// </summary>
        Task<(bool ok, RefreshTokenDetails? newRecord, string? error)> RotateAsync(string currentToken, string userId, string clientId);

        /// Identifierar specifik token och revokerar denna
        Task<bool> RevokeAsync(string token);

        Task RevokeAllForUserClientAsync(string userId, string clientId);
        Task RevokeAllForSidAsync(string sid, string? reason = null);
        Task RevokeAllForFamilyAsync(string familyId, string? reason = null);
        Task<bool> DeleteAsync(string token);
    }

    public class RefreshTokenDetails
    {
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// This hash, not Token, is what DBEntity persists, and ReplacedByTokenHash links records
        /// by it.
        /// </summary>
        public string TokenHash { get; set; } = string.Empty;

        [SydavanIndex(HashIndexPriority.High)]
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; }

        [SydavanIndex(HashIndexPriority.High)]
        public string ClientId { get; set; } = string.Empty;

        [SydavanIndex(HashIndexPriority.High)]
        public string FamilyId { get; set; } = string.Empty;

        [SydavanIndex(HashIndexPriority.High)]
        public string SessionId { get; set; } = string.Empty;   // “sid”

        /// <summary>
        /// IsActive does not read this flag; only RevokedAtUtc affects it.
        /// </summary>
        [SydavanIndex(HashIndexPriority.High)]
        public bool Revoked { get; set; } = false;

        /// <summary>
        /// Empty means the token has not been replaced.
        /// </summary>
        public string ReplacedByTokenHash { get; set; } = string.Empty; // Points to the token that replaced it

        public string[] Scopes { get; set; } = Array.Empty<string>();
        public string[] Roles { get; set; } = Array.Empty<string>();

        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Example: with ExpiresAtUtc at 10:00 and a one-minute skew, IsActive is true at 10:01 and
        /// false at 10:01:01. AbsoluteExpiresAtUtc is checked the same way, so whichever expiry is
        /// earlier ends the token.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; }          // Sliding
        public DateTime AbsoluteExpiresAtUtc { get; set; }  // Absolute from session
        public DateTime AuthTimeUtc { get; set; }

        [SydavanIndex(HashIndexPriority.High)]
        public DateTime? RevokedAtUtc { get; set; }

        // Tokens are not expired if it is active and the current time does not exceed the expiration time or absolute expiration time
        public bool IsActive(DateTime nowUtc, TimeSpan allowedTimeSkew) => !RevokedAtUtc.HasValue && nowUtc <= ExpiresAtUtc + allowedTimeSkew && nowUtc <= AbsoluteExpiresAtUtc + allowedTimeSkew;

        /// <summary>
        /// Builds a new entity on every read. SessionId maps to Sid, and Scopes are space-joined,
        /// so ["read","write"] becomes "read write". Token, UserName, Roles and Revoked are not
        /// copied.
        /// </summary>
        public RefreshToken DBEntity => new RefreshToken()
        {
            TokenHash = TokenHash,
            FamilyId = FamilyId,
            UserId = UserId,
            ClientId = ClientId,
            Sid = SessionId,
            Scopes = string.Join(" ", Scopes),
            CreatedAtUtc = CreatedAtUtc,
            ExpiresAtUtc = ExpiresAtUtc,
            RevokedAtUtc = RevokedAtUtc,
            AbsoluteExpiresAtUtc = AbsoluteExpiresAtUtc,
            AuthTimeUtc = AuthTimeUtc,
            ReplacedByTokenHash = ReplacedByTokenHash,
        };
    }
}
