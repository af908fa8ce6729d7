/*
 * Keeps login sessions keyed by session id. They live either in a shared grid cache named
 * "__UserSessions" or, when the bool constructor passes true, in a per-instance dictionary. Every
 * method branches on _useMemory, so both stores support the same operations: add, append a logout
 * URI, read, remove, and remove by user. The grid cache is static and is built lazily on first use
 * from the static connection string. A configuration constructor therefore only affects it if it
 * runs before any cache call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Aldator.Client;
using Aldator.Client.QuerySupport;
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    /// <summary>
    /// Stores session information that needs to be available in storage across instances of a service.
    /// </summary>
    public class OpSessionStore : IOpSessionStore
    {
        private static string _connectionString = "bootstrapgateways=~;ignoreKeyAppId=true";
        /// <summary>
        /// The cache is built on the first access to Value. With PublicationOnly, concurrent first
        /// callers may each build a cache, but only one instance is published. Sessions are
        /// serialized with the module's default serializer.
        /// </summary>
        private static Lazy<Cache<string, OpSession>> _sydavanCache = new Lazy<Cache<string, OpSession>>(() => new CacheBuilder<string, OpSession>("__UserSessions", GridConnection.Connect(_connectionString))
            .SetSerialization(DefaultModuleSerialization.Serialize<OpSession>, DefaultModuleSerialization.Deserialize<OpSession>)
            .Build(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Stays false unless the bool constructor sets it, so instances from the configuration
        /// constructor always use the grid cache.
        /// </summary>
        private readonly bool _useMemory;
        private readonly Dictionary<string, OpSession> _sessions = new Dictionary<string, OpSession>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="configuration">Configuration for service.</param>
        public OpSessionStore(IConfiguration configuration)
        {
            // Overwrites the static string that every instance shares, and falls back to the
            // default when the key is missing.
            _connectionString = configuration.GetValue<string>("Security:Authentication:DefaultAldatorConnectionString") ?? "bootstrapgateways=~;ignoreKeyAppId=true";
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="useMemory"></param>
        public OpSessionStore(bool useMemory)
        {
            _useMemory = useMemory;
        }

        /// <inheritdoc />
        public async Task<bool> AddOrUpdateSessionAsync(string sid, string userId, DateTime authTimeUtc, TimeSpan sessionTimeout, string frontChannelLogoutUri = null)
        {
            // A fresh session replaces any stored one under the same sid, so logout URIs added
            // earlier are dropped.
            var opSession = new OpSession()
            {
                UserId = userId,
                AuthTimeUtc = authTimeUtc
            };

            if (!string.IsNullOrWhiteSpace(frontChannelLogoutUri))
            {
                opSession.FrontLogoutUris.Add(frontChannelLogoutUri);
            }

            if (!_useMemory)
            {
                var updatePolicyBuilder = _sydavanCache.Value.GetPolicyBuilder();
                updatePolicyBuilder.Timeout = sessionTimeout;
                // With an absolute timeout, expiry is counted from this write rather than from
                // later access.
                updatePolicyBuilder.TimeoutType = TimeoutType.Absolute;
                var updateResponse = await _sydavanCache.Value.AddOrUpdateAsync(sid, opSession, updatePolicyBuilder.Build());
                return updateResponse.Result == ServerResult.Updated || updateResponse.Result == ServerResult.Added;
            }
            else
            {
                // Memory mode ignores sessionTimeout, so entries stay until they are removed.
                _sessions[sid] = opSession;
                return true;
            }
        }

        /// <inheritdoc />
        public async Task<bool> AddFrontChannelLogoutUriToSessionAsync(string sid, string frontChannelLogoutUri)
        {
            // Result flag: true only when a session was found and a non-blank URI was appended.
            var _ = false;

            if (!_useMemory)
            {
                // Read-modify-write: the session is read, the URI is appended, and the whole
                // session is written back with UpdateAsync.
                var readResponse = await _sydavanCache.Value.ReadAsync(sid);
                if (readResponse.Result == ServerResult.Retrieved)
                {
                    var opSession = readResponse.Value;
                    if (opSession != null && !string.IsNullOrWhiteSpace(frontChannelLogoutUri))
                    {
                        opSession.FrontLogoutUris.Add(frontChannelLogoutUri);
                        await _sydavanCache.Value.UpdateAsync(sid, opSession);
                        _ = true;
                    }
                }
            }
            else
            {
                // The stored object is changed in place, so no write-back is needed.
                if (_sessions.TryGetValue(sid, out var opSession) && !string.IsNullOrWhiteSpace(frontChannelLogoutUri))
                {
                    opSession.FrontLogoutUris.Add(frontChannelLogoutUri);
                    _ = true;
                }
            }

            return _;
        }

        /// <inheritdoc />
        public async Task<OpSession> GetSessionAsync(string sid)
        {
            if (!_useMemory)
            {
                var readResponse = await _sydavanCache.Value.ReadAsync(sid);
                if (readResponse.Result == ServerResult.Retrieved)
                {
                    return readResponse.Value;
                }

                // Any read result other than Retrieved yields null.
                return null;
            }
            else
            {
                return _sessions.TryGetValue(sid, out var session) ? session : null;
            }
        }

        /// <inheritdoc />
        public async Task RemoveSessionAsync(string sid)
        {
            if (!_useMemory)
            {
                await _sydavanCache.Value.RemoveAsync(sid);
            }
            else
            {
                _sessions.Remove(sid);
            }
        }

        /// <inheritdoc />
        public async Task RemoveAllSessionsForUserAsync(string userId)
        {
            if (!_useMemory)
            {
                // Queries the cache for sessions whose UserId matches and keeps only their keys.
                // Each key is then removed with its own call, so a user with no sessions leaves
                // the cache untouched.
                var query = _sydavanCache.Value.QueryObjects()
                    .Where(t => t.UserId == userId)
                    .SelectKeys(_sydavanCache.Value);
                if (query.Any())
                {
                    foreach (var item in query)
                    {
                        await _sydavanCache.Value.RemoveAsync(item);
                    }
                }
            }
            else
            {
                foreach (var item in _sessions.Where(t => t.Value.UserId == userId))
                {
                    _sessions.Remove(item.Key);
                }
            }
        }
    }
}
