/*
 * Issues, looks up and revokes hashed refresh tokens, writing each change to the identity database
 * and to one of two caches: a process-wide grid cache shared by all instances, or a per-instance
 * ConcurrentDictionary when _useMemoryCache is set. Each entry is keyed by the Base64 SHA-256 of
 * the raw token. Rotation replaces the presented token with a new one in the same family and marks
 * the old one replaced, so a second use of it revokes the whole family. On a cache miss, lookups
 * load the row from the database and rebuild the details from it. Lifetimes come from the static
 * RTOptions, which each constructor may overwrite from the configured identity client's settings.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfIdentity;
using Aldator.Modules.WebService.ServiceLayer.Auth;
using Microsoft.Extensions.Configuration;
using System;

namespace Aldator.Modules.WebService.Api.Services
{
    public class RefreshTokenStore
        : IRefreshTokenStore
    {
        /// <summary>
        /// 24 * 3600 = 86400 seconds. This is used only until Initialize finds a positive absolute
        /// lifetime on the identity client.
        /// </summary>
        const int DefaultsAbsoluteTokenTimeoutSec = 24 * 3600;
        /// <summary>
        /// 6 * 3600 = 21600 seconds of sliding lifetime. A token's ExpiresAtUtc is set this far
        /// ahead when it is issued and again at each rotation.
        /// </summary>
        const int DefaultsSlidingTokenTimeoutSec = 6 * 3600;

        /// if false, use SYDAVAN cache. Set it when create instance
        bool _useMemoryCache = false;

        /// <summary>
        /// Used only in Initialize, to find the identity client whose lifetimes replace the
        /// defaults.
        /// </summary>
        readonly IIdentityClients _identityClients;
        AldatorIdentityDbContext _dbIdentityContext;
        private readonly IConfiguration _config;

        /// <summary>
        /// Used only when _useMemoryCache is true. It is keyed by token hash and belongs to this
        /// instance, so other instances and processes never see its entries.
        /// </summary>
        readonly ConcurrentDictionary<string, RefreshTokenDetails> _store = new ConcurrentDictionary<string, RefreshTokenDetails>();

        /// <summary>
        /// Passed as the seeding argument of every HashToken call, so changing it makes every
        /// stored hash unreachable by lookup.
        /// </summary>
        readonly string _seed = String.Empty;

        readonly string _clientId = "ACService";
        /// <summary>
        /// This is static, so the value set by the most recent configuration-based constructor is
        /// the one the grid cache reads the first time it is used. The other constructor leaves it
        /// unchanged.
        /// </summary>
        private static string _connectionString = "bootstrapgateways=~;ignoreKeyAppId=true";

        /// Refresh token option for every client
        public static RefreshTokenOptions RTOptions { get; } = new RefreshTokenOptions()
        {
            AbsoluteLifetimeSec = TimeSpan.FromSeconds(DefaultsAbsoluteTokenTimeoutSec), // default = 24 hours
            SlidingLifetimeSec = TimeSpan.FromSeconds(DefaultsSlidingTokenTimeoutSec), // default = 6 hours
            ClockSkew = TimeSpan.FromMinutes(1) // default = 1 minutes
        };

        /// <summary>
        /// Built on first access to Value and then shared by every instance in the process.
        /// PublicationOnly lets several threads run the factory at once, but only one result is
        /// kept. The object timeout reads RTOptions.AbsoluteLifetimeSec once, at creation, so later
        /// changes from Initialize do not reach it.
        /// </summary>
        static Lazy<Cache<string, RefreshTokenDetails>> _sydavanCache = new(() =>
        {
            return new CacheBuilder<string, RefreshTokenDetails>(
                        cacheName: "__RefreshTokenDetails",
                        gridConnection: GridConnection.Connect(_connectionString))
                    .SetSerialization(
                        serializer: DefaultModuleSerialization.Serialize<RefreshTokenDetails>,
                        deserializer: DefaultModuleSerialization.Deserialize<RefreshTokenDetails>)
                    .SetObjectTimeout(RTOptions.AbsoluteLifetimeSec, TimeoutType.Sliding)
                    .Build();
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Always uses the grid cache, and reads the client id and grid connection string from
        /// configuration, falling back to the literals when a key is absent.
        /// </summary>
        public RefreshTokenStore(IIdentityClients identityClients,
                                AldatorIdentityDbContext dbIdentityContext,
                                IConfiguration config)
        {
            _useMemoryCache = false;
            _identityClients = identityClients;
            _dbIdentityContext = dbIdentityContext;
            _config = config;
            _clientId = _config.GetValue<string>("Security:Authentication:ClientId") ?? "ACService";
            _connectionString = _config.GetValue<string>("Security:Authentication:DefaultAldatorConnectionString") ?? "bootstrapgateways=~;ignoreKeyAppId=true";
            Initialize();
        }
            
        /// <summary>
        /// Lets the caller choose the in-memory store. It reads only the client id from
        /// configuration and leaves the static connection string as it is.
        /// </summary>
        public RefreshTokenStore(bool useMemoryCache,
                                IIdentityClients identityClients,
                                AldatorIdentityDbContext dbIdentityContext,
                                IConfiguration config)
        {
            _useMemoryCache = useMemoryCache;
            _identityClients = identityClients;
            _dbIdentityContext = dbIdentityContext;
            _config = config;
            _clientId = _config.GetValue<string>("Security:Authentication:ClientId") ?? "ACService";
            Initialize();
        }

        /// <summary>
        /// Writes to the static RTOptions, so the client settings of the most recently constructed
        /// instance apply to every instance. A lifetime of zero or less keeps the value already in
        /// place.
        /// </summary>
        private void Initialize()
        {
            var idclient = _identityClients.Get(_clientId);
            if (idclient != null)
            {
                if (idclient.AbsoluteRefreshTokenLifetime > 0)
                {
                    RTOptions.AbsoluteLifetimeSec = TimeSpan.FromSeconds(idclient.AbsoluteRefreshTokenLifetime);
                }
                if (idclient.SlidingRefreshTokenLifetime > 0)
                {
                    RTOptions.SlidingLifetimeSec = TimeSpan.FromSeconds(idclient.SlidingRefreshTokenLifetime);
                }
            }
        }

        /// <summary>
        /// Lifetimes start at the same instant. With the defaults, a token issued at 10:00 slides
        /// to 16:00 and ends for good at 10:00 the next day.
        /// </summary>
        public async Task<RefreshTokenDetails> GenerateRefreshTokenAsync(
            string userId,
            string userName,
            string clientId,
            IList<string> roles,
            string[] scopes,
            string sessionId,
            DateTime authTime,
            string? familyId = null)
        {
            var now = DateTime.UtcNow;

            var absExp = now + RTOptions.AbsoluteLifetimeSec;
            var slideExp = now + RTOptions.SlidingLifetimeSec;

            // Raw token string for returning to the caller; we store a hash.
            var rawToken = NewRefreshToken(64);
            // Only the hash is used as the database and cache key. The raw token travels back to
            // the caller in the returned details.
            var tokenHash = HashToken(rawToken, _seed);

            // A null familyId starts a new family with a 32-character hex Guid. Passing an
            // existing one joins that family, so RevokeAllForFamilyAsync can reach the new token.
            var refreshToken = new RefreshTokenDetails()
            {
                Token = rawToken,
                TokenHash = tokenHash,
                AuthTimeUtc = authTime,

                UserId = userId,
                UserName = userName,
                ClientId = clientId,
                FamilyId = familyId ?? Guid.NewGuid().ToString("N"),
                SessionId = sessionId,
                Roles = roles.ToArray(),
                Scopes = scopes,

                CreatedAtUtc = now,
                ExpiresAtUtc = slideExp,
                AbsoluteExpiresAtUtc = absExp,
            };

            // The database save comes first. If it throws, nothing is written to either cache.
            await StoreAsync(refreshToken);

            return refreshToken;
        }

        /// <summary>
        /// Adds a new database row through DBEntity, so storing a hash that already has a row goes
        /// to the database as an insert. The cache side uses add-or-update and accepts overwrites.
        /// </summary>
        public async Task<bool> StoreAsync(RefreshTokenDetails tokenDetails)
        {
            // store in DB
            _dbIdentityContext.RefreshTokens.Add(tokenDetails.DBEntity);
            await _dbIdentityContext.SaveChangesAsync();

            // store in cache
            if (!_useMemoryCache)
            {
                var response = await _sydavanCache.Value.AddOrUpdateAsync(tokenDetails.TokenHash, tokenDetails);
                // The result reflects only the cache write, because a failed database save has
                // already thrown.
                return response.Result == ServerResult.Updated || response.Result == ServerResult.Added;
            }
            else
            {
                // The indexer overwrites any existing entry with the same hash, so this branch
                // always reports success.
                _store[tokenDetails.TokenHash] = tokenDetails;
                return true;
            }
        }

        public async Task<RefreshTokenDetails?> GetAsync(string token)
        {
            // A cache miss runs the factory, which loads the row without tracking and rebuilds the
            // details from the stored columns.
            var tokenHash = HashToken(token, _seed);
            if (!_useMemoryCache)
            {
                var response = await _sydavanCache.Value.ReadOrAddAsync(
                    asyncValueFactory: async (entry) =>
                    {
                        var dbValue = await FindByHashAsync(tokenHash);

                        if (dbValue != null)
                        {
                            // The database keeps only the hash, so Token is filled with the
                            // presented raw string. Scopes are split on single spaces, and Revoked
                            // is true whenever RevokedAtUtc has a value.
                            RefreshTokenDetails rtd = new RefreshTokenDetails()
                            {
                                TokenHash = dbValue.TokenHash,
                                FamilyId = dbValue.FamilyId,
                                UserId = dbValue.UserId,
                                UserName = dbValue.UserId,
                                ClientId = dbValue.ClientId,
                                SessionId = dbValue.Sid,
                                Scopes = dbValue.Scopes.Split(" "),

                                CreatedAtUtc = FixupMissingKind(dbValue.CreatedAtUtc),
                                ExpiresAtUtc = FixupMissingKind(dbValue.ExpiresAtUtc),
                                AbsoluteExpiresAtUtc = FixupMissingKind(dbValue.AbsoluteExpiresAtUtc),
                                ReplacedByTokenHash = dbValue.ReplacedByTokenHash ?? String.Empty,
                                Revoked = dbValue.RevokedAtUtc.HasValue,
                                RevokedAtUtc = dbValue.RevokedAtUtc.HasValue ? FixupMissingKind(dbValue.RevokedAtUtc.Value) : null,
                                AuthTimeUtc = FixupMissingKind(dbValue.AuthTimeUtc),

                                Token = token,
                            };

                            return new ValueFactoryResult<RefreshTokenDetails>(rtd);
                        }

                        // A missing row returns null from the factory, and the response check
                        // below decides what the caller gets back.
                        return null!;
                    },
                    key: tokenHash);

                // No revocation or expiry check is made here. RotateAsync makes its own checks on
                // the value returned.
                if (response.Result == ServerResult.Added || response.Result == ServerResult.Retrieved)
                {
                    return response.Value;
                }
            }
            else if (_store.TryGetValue(tokenHash, out var v))
            {
                return v;
            }

            return null;
        }

        /// Validate a refresh token and return details
        public async Task<RefreshTokenDetails?> ValidateAndGetIfNotRevokedAsync(string refreshToken)
        {
            // Loads the token the same way as GetAsync, then also requires that it is not revoked
            // and that ExpiresAtUtc is strictly later than now, with no clock skew. Null covers
            // unknown, revoked and expired tokens alike.
            var tokenHash = HashToken(refreshToken, _seed);
            if (!_useMemoryCache)
            {
                var response = await _sydavanCache.Value.ReadOrAddAsync(
                    asyncValueFactory: async (entry) =>
                    {
                        var dbValue = await FindByHashAsync(tokenHash);

                        if (dbValue != null)
                        {
                            RefreshTokenDetails rtd = new RefreshTokenDetails()
                            {
                                TokenHash = dbValue.TokenHash,
                                FamilyId = dbValue.FamilyId,
                                UserId = dbValue.UserId,
                                UserName = dbValue.UserId,
                                ClientId = dbValue.ClientId,
                                SessionId = dbValue.Sid,
                                Scopes = dbValue.Scopes.Split(" "),

                                CreatedAtUtc = FixupMissingKind(dbValue.CreatedAtUtc),
                                ExpiresAtUtc = FixupMissingKind(dbValue.ExpiresAtUtc),
                                AbsoluteExpiresAtUtc = FixupMissingKind(dbValue.AbsoluteExpiresAtUtc),
                                ReplacedByTokenHash = dbValue.ReplacedByTokenHash ?? String.Empty,
                                Revoked = dbValue.RevokedAtUtc.HasValue,
                                RevokedAtUtc = dbValue.RevokedAtUtc.HasValue ? FixupMissingKind(dbValue.RevokedAtUtc.Value) : null,
                                AuthTimeUtc = FixupMissingKind(dbValue.AuthTimeUtc),

                                Token = refreshToken,
                            };

                            return new ValueFactoryResult<RefreshTokenDetails>(rtd);
                        }

                        return null!;
                    },
                    key: tokenHash);

                // The Revoked and ExpiresAtUtc checks run only after the result shows that a value
                // was read or added.
                if ((response.Result == ServerResult.Added || response.Result == ServerResult.Retrieved)
                    && !response.Value.Revoked
                    && response.Value.ExpiresAtUtc > DateTime.UtcNow)
                {
                    return response.Value;
                }
            }
            else if (_store.TryGetValue(tokenHash, out var v) &&
                    !v.Revoked &&
                    v.ExpiresAtUtc > DateTime.UtcNow)
                return v;

            return null;
        }

        /// <summary>
        /// Marks the old cache entry revoked and stores the new details under their own hash. The
        /// database work in RotateTokensInDatabaseAsync throws if the old hash has no row, and by
        /// then both cache writes are already done.
        /// </summary>
        public async Task<bool> RotateTokensAsync(
            string currentToken,
            string newToken,      // raw token string you issue back to client
            RefreshTokenDetails newTokenDetails)
        {
            var success = true;

            if (newTokenDetails == null)
            {
                throw new ArgumentNullException(nameof(newTokenDetails));
            }

            // store in cache
            if (!_useMemoryCache)
            {
                var oldTokenHash = HashToken(currentToken, _seed);
                RefreshTokenDetails? oldToken = null;

                var value = await _sydavanCache.Value.ReadAsync(oldTokenHash);
                // An old token that is not in the cache is skipped without error, and the new
                // token is still stored.
                if (value.Result == ServerResult.Retrieved)
                {
                    oldToken = value.Value;
                    if (oldToken != null)
                    {
                        oldToken.Revoked = true;
                        await _sydavanCache.Value.UpdateAsync(oldTokenHash, oldToken);
                    }
                }

                {
                    var response = await _sydavanCache.Value.AddOrUpdateAsync(newTokenDetails.TokenHash, newTokenDetails);
                    // Success reflects only the cache write of the new token.
                    success = response.Result == ServerResult.Added || response.Result == ServerResult.Updated;
                }

                await RotateTokensInDatabaseAsync(oldTokenHash, newTokenDetails);
            }
            else
            {
                // In memory mode only the Revoked flag of the old entry changes, and the database
                // is not touched.
                if (_store.TryGetValue(HashToken(currentToken, _seed), out var oldToken))
                {
                    oldToken.Revoked = true;
                }
                _store[newTokenDetails.TokenHash] = newTokenDetails;
            }
            return success;
        }

        /// <summary>
        /// The checks run in this order: known token, reuse, active, owner match, absolute end. The
        /// reuse check comes before IsActive because a replaced token is also revoked, and it must
        /// revoke its family instead of failing as merely expired.
        /// </summary>
        public async Task<(bool ok, RefreshTokenDetails? newRecord, string? error)> RotateAsync(
            string currentToken,
            string userId,
            string clientId)
        {
            var now = DateTime.UtcNow;
            // Computed once and reused as the key for updating the old entry, both in the cache
            // and in the database.
            var currentTokenHash = HashToken(currentToken, _seed);

            var current = await GetAsync(currentToken);
            if (current == null)
            {
                return (false, null, "Invalid refresh token.");
            }

            // Strict "one-time-use": if already replaced, this is reuse
            if (!string.IsNullOrEmpty(current.ReplacedByTokenHash))
            {
                // A token that already has a successor is a replay of a spent token, so every
                // token in its family is revoked.
                await RevokeAllForFamilyAsync(current.FamilyId, "reuse_detected");
                return (false, null, "Detected the reuse of refresh token.");
            }

            // IsActive receives RTOptions.ClockSkew, and the same skew is added to the absolute
            // end below.
            if (!current.IsActive(DateTime.UtcNow, RTOptions.ClockSkew))
            {
                return (false, null, "The refresh token is expired or revoked.");
            }

            // Ordinal comparison makes ids that differ only in letter case count as a mismatch.
            if (!string.Equals(current.UserId, userId, StringComparison.Ordinal)
                || !string.Equals(current.ClientId, clientId, StringComparison.Ordinal))
            {
                return (false, null, "Mismatched User or Client Id.");
            }

            // HARD session expiration
            if (current.AbsoluteExpiresAtUtc + RTOptions.ClockSkew <= now)
            {
                // Session ended -> revoke whole family
                await RevokeAllForFamilyAsync(current.FamilyId, "session_expired_absolute");
                // The absolute end counts as passed once it plus the one-minute skew is at or
                // before now. The whole family is revoked, not just this token.
                return (false, null, "The user session expired by reaching the absolute timeout.");
            }

            // Compute next expiry bounded by absolute session end
            var candidateExp = now + RTOptions.SlidingLifetimeSec;
            // The next expiry is capped at the absolute end. For example, at 10:00 a 6-hour slide
            // gives 16:00, but an absolute end of 14:00 makes the new expiry 14:00.
            var newExpiresAtUtc = candidateExp <= current.AbsoluteExpiresAtUtc ? candidateExp : current.AbsoluteExpiresAtUtc;

            // Mint new token and persist (store hash; return raw to caller)
            var rawToken = NewRefreshToken(64);
            var newTokenHash = HashToken(rawToken, _seed);

            // The new token keeps the family, session, owner, scopes, roles and AuthTimeUtc.
            // AbsoluteExpiresAtUtc is carried over, so rotation never extends the session.
            // ReplacedByTokenHash is copied from current, which the reuse check has already
            // required to be null or empty.
            var newToken = new RefreshTokenDetails
            {
                Token = rawToken,
                TokenHash = newTokenHash,
                FamilyId = current.FamilyId,
                UserId = current.UserId,
                ClientId = current.ClientId,
                SessionId = current.SessionId,
                Scopes = current.Scopes,
                Roles = current.Roles,
                UserName = current.UserName,

                CreatedAtUtc = now,
                AbsoluteExpiresAtUtc = current.AbsoluteExpiresAtUtc, // carry absolute end
                ExpiresAtUtc = newExpiresAtUtc,
                ReplacedByTokenHash = current.ReplacedByTokenHash,
                AuthTimeUtc = current.AuthTimeUtc,
            };

            // Mark old as replaced (one-time-use) so reuse is detectable
            current.Revoked = true;
            // The revocation time equals the new token's creation time, which is the same value
            // RotateTokensInDatabaseAsync writes to the old row.
            current.RevokedAtUtc = newToken.CreatedAtUtc;
            // Setting this link is what makes a later RotateAsync with the old token hit the reuse
            // branch.
            current.ReplacedByTokenHash = newToken.TokenHash;

            // persist old token
            if (!_useMemoryCache)
            {
                // In cache mode only the old entry is written here. The new token reaches the
                // cache later through a GetAsync miss, which loads it from the database.
                await _sydavanCache.Value.UpdateAsync(currentTokenHash, current);
            }
            else
            {
                _store[currentTokenHash] = current;
                _store[newTokenHash] = newToken;
            }
            // Runs in both modes. If the database has no row for the old hash, this throws after
            // the cache or dictionary has already been changed.
            await RotateTokensInDatabaseAsync(currentTokenHash, newToken);

            return (true, newToken, null);
        }

        /// <summary>
        /// In cache mode the database row is revoked only after a successful cache update, or
        /// directly when the cache has no entry. The result is the database outcome, or false when
        /// the cache update does not report Updated.
        /// </summary>
        public async Task<bool> RevokeAsync(string token)
        {
            var tokenHash = HashToken(token, _seed);

            if (!_useMemoryCache)
            {
                var response = await _sydavanCache.Value.ReadAsync(tokenHash);
                if (response.Result == ServerResult.Retrieved)
                {
                    RefreshTokenDetails? rt = response.Value;

                    if (rt != null)
                    {
                        // Only the Revoked flag is set in the cache, and RevokedAtUtc stays as it
                        // was.
                        rt.Revoked = true;

                        var response2 = await _sydavanCache.Value.UpdateAsync(tokenHash, rt);
                        if (response2.Result == ServerResult.Updated)
                        {
                            return await RevokeTokenInDatabaseAsync(tokenHash);
                        }
                    }
                    else
                    {
                        return await RevokeTokenInDatabaseAsync(tokenHash);
                    }
                }
                else
                {
                    return await RevokeTokenInDatabaseAsync(tokenHash);
                }
            }
            else
            {
                // Memory mode sets only the flag, writes nothing to the database and returns false
                // for an unknown hash.
                if (_store.TryGetValue(tokenHash, out RefreshTokenDetails? rt))
                {
                    rt.Revoked = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on the Revoked flag. Each match is updated in the cache and then revoked in the
        /// database with the default reason, one save per token.
        /// </summary>
        public async Task RevokeAllForUserClientAsync(string userId, string clientId)
        {
            if (!_useMemoryCache)
            {
                var all = _sydavanCache.Value.QueryObjects()
                    .Where(t => t.UserId == userId && t.ClientId == clientId && !t.Revoked)
                    .ToList();
                if (all?.Count > 0)
                {
                    foreach (var item in all)
                    {
                        item.Revoked = true;
                        item.RevokedAtUtc = DateTime.UtcNow;
                        await _sydavanCache.Value.UpdateAsync(item.TokenHash, item);
                        await RevokeTokenInDatabaseAsync(item.TokenHash);
                    }
                }
            }
            else
            {
                // Only dictionary entries are flagged here, and neither RevokedAtUtc nor the
                // database is changed.
                foreach (var v in _store.Where(t => t.Value.UserId == userId && t.Value.ClientId == clientId && !t.Value.Revoked))
                {
                    v.Value.Revoked = true;
                }
            }
        }

        /// <summary>
        /// Matches on RevokedAtUtc being null rather than on the Revoked flag. A token flagged by
        /// RevokeAsync with no timestamp is therefore matched again and given one.
        /// </summary>
        public async Task RevokeAllForSidAsync(string sid, string? reason = null)
        {
            // One timestamp is shared by every cache entry and database row revoked in this call.
            var nowUtc = DateTime.UtcNow;

            // cache
            if (!_useMemoryCache)
            {
                var all = _sydavanCache.Value.QueryObjects()
                    .Where(x => x.SessionId == sid && x.RevokedAtUtc == null)
                    .ToList();

                if (all?.Count > 0)
                {
                    foreach (var item in all)
                    {
                        item.Revoked = true;
                        item.RevokedAtUtc = nowUtc;
                        await _sydavanCache.Value.UpdateAsync(item.TokenHash, item);
                    }
                }
            }
            else
            {
                foreach (var v in _store.Values.Where(x => x.SessionId == sid && x.RevokedAtUtc == null))
                {
                    v.Revoked = true;
                    v.RevokedAtUtc = nowUtc;
                }
            }

            // remote database
            var dbValues = (await _dbIdentityContext.RefreshTokens.Where(x => x.Sid == sid && x.RevokedAtUtc == null).ToListAsync());
            // The database part runs in both modes, and all rows are saved in one SaveChangesAsync
            // call at the end.
            foreach (var dbValue in dbValues)
            {
                dbValue.RevokedAtUtc = nowUtc;
                // A null reason is recorded as "sid_revoke".
                dbValue.RevocationReason = reason ?? $"sid_revoke";
            }
            await _dbIdentityContext.SaveChangesAsync();
        }

        /// <summary>
        /// Works like RevokeAllForSidAsync but selects by family. RotateAsync calls it with
        /// "reuse_detected" or "session_expired_absolute".
        /// </summary>
        public async Task RevokeAllForFamilyAsync(string familyId, string? reason = null)
        {
            var nowUtc = DateTime.UtcNow;

            // cache
            if (!_useMemoryCache)
            {
                var all = _sydavanCache.Value.QueryObjects()
                    .Where(x => x.FamilyId == familyId && x.RevokedAtUtc == null)
                    .ToList();

                if (all?.Count > 0)
                {
                    foreach (var item in all)
                    {
                        item.Revoked = true;
                        item.RevokedAtUtc = nowUtc;
                        await _sydavanCache.Value.UpdateAsync(item.TokenHash, item);
                    }
                }
            }
            else
            {
                foreach (var v in _store.Values.Where(x => x.FamilyId == familyId && x.RevokedAtUtc == null))
                {
                    v.Revoked = true;
                    v.RevokedAtUtc = nowUtc;
                }
            }

            // remote database
            var dbValues = (await _dbIdentityContext.RefreshTokens.Where(x => x.FamilyId == familyId && x.RevokedAtUtc == null).ToListAsync());
            foreach (var dbValue in dbValues)
            {
                dbValue.RevokedAtUtc = nowUtc;
                // A null reason is recorded as "family_revoke".
                dbValue.RevocationReason = reason ?? $"family_revoke";
            }
            await _dbIdentityContext.SaveChangesAsync();
        }

        /// <summary>
        /// In cache mode the database row is kept but marked revoked with reason "deleted". Only
        /// the cache entry is removed.
        /// </summary>
        public async Task<bool> DeleteAsync(string token)
        {
            var tokenHash = HashToken(token, _seed);

            if (!_useMemoryCache)
            {
                await RevokeTokenInDatabaseAsync(tokenHash, "deleted");
                var response = await _sydavanCache.Value.RemoveAsync(tokenHash);
                // NotFound counts as success, so deleting an unknown token returns true. The
                // outcome of the database step does not affect the result.
                return response.Result == ServerResult.Removed || response.Result == ServerResult.NotFound;
            }
            else
            {
                // The memory branch never touches the database and returns false when the hash is
                // not present.
                if (_store.TryRemove(tokenHash, out var rt))
                {
                    return true;
                }
            }

            return false;
        }

        private static string NewRefreshToken(int bytes = 64)
        {
            // 64 random bytes from the system cryptographic generator encode to an 88-character
            // Base64 string.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes));
        }

        private static string HashToken(string rawToken, string? seeding = null)
        {
            // When seeding is null or empty, only the token is hashed. Otherwise ":" and the seed
            // are appended before hashing.
            var raw = string.IsNullOrEmpty(seeding) ? rawToken : $"{rawToken}:{seeding}";
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            // SHA-256 gives 32 bytes, which encode to a 44-character Base64 string used as both
            // database and cache key.
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Queries with tracking, unlike FindByHashAsync, so the changes below are saved. It
        /// returns false when no row has this hash.
        /// </summary>
        private async Task<bool> RevokeTokenInDatabaseAsync(string tokenHash, string? reason = null)
        {
            // Ensure we have a tracked, updatable entity
            var tokenEntity = await _dbIdentityContext.RefreshTokens
                .FirstOrDefaultAsync(x => x.TokenHash == tokenHash);

            if (tokenEntity == null)
            {
                return false; // nothing to revoke
            }

            tokenEntity.RevokedAtUtc = DateTime.UtcNow;
            // A null reason is recorded as "revoked".
            tokenEntity.RevocationReason = reason ?? "revoked";

            await _dbIdentityContext!.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Marks the old row as replaced and revoked at the new token's creation time, then inserts
        /// the new row. Both changes go in one SaveChangesAsync call.
        /// </summary>
        private async Task RotateTokensInDatabaseAsync(
            string currentTokenHash,
            RefreshTokenDetails nextToken)
        {
            var currentTokenEntity = await _dbIdentityContext.RefreshTokens
                .FirstOrDefaultAsync(x => x.TokenHash == currentTokenHash);

            if (currentTokenEntity == null)
            {
                // Thrown before any change is made to the database.
                throw new InvalidOperationException("Current refresh token not found.");
            }

            currentTokenEntity.ReplacedByTokenHash = nextToken.TokenHash;
            currentTokenEntity.RevokedAtUtc = nextToken.CreatedAtUtc;
            currentTokenEntity.RevocationReason = "rotated";

            _dbIdentityContext.RefreshTokens.Add(nextToken.DBEntity);
            await _dbIdentityContext.SaveChangesAsync();
        }

        /// <summary>
        /// Reads without tracking, so the returned row serves only as a source for building
        /// details, and changes made to it are not saved.
        /// </summary>
        private Task<Aldator.Modules.WebService.DataLayer.EfIdentity.RefreshToken?> FindByHashAsync(string tokenHash)
        {
            return _dbIdentityContext.RefreshTokens
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.TokenHash == tokenHash);
        }

        /// <summary>
        /// Only Unspecified values are relabelled as UTC, with the clock value unchanged, so 12:00
        /// Unspecified becomes 12:00 UTC. Local and UTC values pass through as they are.
        /// </summary>
        private DateTime FixupMissingKind(DateTime dt)
        {
            // DB should store UTC in datetimeoffset. Normalize here.
            return dt.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                : dt;
        }
    }
}
