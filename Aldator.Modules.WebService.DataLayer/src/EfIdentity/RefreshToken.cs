/*
 * Refresh-token row stored through AldatorIdentityDbContext, which sets its table name, column
 * limits and indexes. The hash columns take up to 256 characters, the id columns up to 64 and
 * Scopes up to 2048.
 */
using System;

namespace Aldator.Modules.WebService.DataLayer.EfIdentity;

/// <summary>
/// A persisted OIDC refresh token. The raw token is never stored — only the
/// SHA-256 hash of it (<see cref="TokenHash"/>).
///
/// Rotation and reuse detection both operate on the <see cref="FamilyId"/>
/// grouping: when a refresh token is exchanged the new token is issued into
/// the same family as its predecessor. If a previously rotated (replaced)
/// token is presented again, the entire family is revoked, because that's the
/// sign of credential theft.
/// </summary>
public class RefreshToken
{
    /// <summary>
    /// Numeric primary key that EF Core generates on insert, so new tokens leave it at 0.
    /// </summary>
    public long Id { get; set; }

    /// <summary>SHA-256 of the raw token value, base64-url encoded. Unique, indexed.</summary>
    public string TokenHash { get; set; } = default!;

    /// <summary>SHA-256 hash of the token this one replaced, if any (rotation chain).</summary>
    public string? ReplacedByTokenHash { get; set; }

    /// <summary>Opaque id grouping all members of a single rotation lineage.</summary>
    public string FamilyId { get; set; } = default!;

    /// <summary>
    /// Plain string with no navigation property. It is indexed together with ClientId so one user's
    /// tokens for one client can be found.
    /// </summary>
    public string UserId { get; set; } = default!;

    public string ClientId { get; set; } = default!;

    /// <summary>OIDC <c>sid</c> — the authorization session this token derived from.</summary>
    public string? Sid { get; set; }

    /// <summary>
    /// Issuance time. Only ExpiresAtUtc and AbsoluteExpiresAtUtc are indexed, not this column.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Hard expiry, enforced locally at validation time.</summary>
    public DateTime ExpiresAtUtc { get; set; }

    /// <summary>Inherited from the parent token across rotations so silent access can't live past the authentication session.</summary>
    public DateTime AbsoluteExpiresAtUtc { get; set; }

    /// <summary>Authentication time of the parent authentication session (OIDC <c>auth_time</c>).</summary>
    public DateTime AuthTimeUtc { get; set; }

    /// <summary>Space-delimited scopes granted to this token at issuance.</summary>
    public string Scopes { get; set; } = "";

    /// <summary>Set when this token is revoked (logout, rotation, reuse detection, admin action).</summary>
    public DateTime? RevokedAtUtc { get; set; }

    /// <summary>
    /// Free text. Unlike the other string columns, it has no maximum length configured.
    /// </summary>
    public string? RevocationReason { get; set; }
}
