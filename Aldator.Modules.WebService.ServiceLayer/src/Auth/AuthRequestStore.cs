/*
 * Keeps authorization requests between the start of an authorization flow and its completion,
 * keyed by the state value, either in a process-local IMemoryCache or in two named grid caches.
 * AuthorizationRequest is the typed payload, and a second pair of methods stores a request already
 * encoded as a string, in its own grid cache under the same state keys. Writes default to a
 * five-minute time-to-live, sliding in grid mode. Reads are one-time: a hit removes the entry
 * before returning it, so a second read of the same state yields null. UseMemoryCache must be
 * called before any save or get, because the two modes share no data.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Client;
using Aldator.Modules.Common;
using SOS = Aldator.Client;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    /// <summary>
    /// this class is a json representation of the AuthorizationRequest object with properties renamed as per
    /// OpenID Connect standard
    /// </summary>
    public class AuthorizationRequest
    {
        /// <summary>
        /// Required by data annotations, so validation rejects a request without a client id.
        /// </summary>
        [Required]
        [JsonPropertyName("client_id")]
        public required string ClientId { get; set; }

        [Required]
        [JsonPropertyName("redirect_uri")]
        public required string RedirectUri { get; set; }

        [JsonPropertyName("scope")]
        public string? Scope { get; set; }

        [JsonPropertyName("state")]
        public string? State { get; set; }

        [JsonPropertyName("code_challenge")]
        public string? CodeChallenge { get; set; }

        /// <summary>
        /// Defaults to S256 when the JSON omits code_challenge_method.
        /// </summary>
        [JsonPropertyName("code_challenge_method")]
        public string CodeChallengeMethod { get; set; } = "S256";

        /// <summary>
        /// The default of "code" means a payload that omits response_type still passes the Required
        /// check.
        /// </summary>
        [Required]
        [JsonPropertyName("response_type")]
        public string ResponseType { get; set; } = "code";

        [JsonPropertyName("prompt")]
        public string? Prompt { get; set; }

        [JsonPropertyName("login_hint")]
        public string? LoginHint { get; set; }

        [JsonPropertyName("nonce")]
        public string? Nonce { get; set; }

    }

    /// <summary>
    /// Grid-mode caches are static, so every instance shares them, and each is connected lazily on
    /// first use.
    /// </summary>
    public class AuthRequestStore : IAuthRequestStore
    {
        /// <summary>
        /// Applied whenever a caller passes a null ttl.
        /// </summary>
        private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Static and read only when a Lazy below first builds its cache, so a constructor's
        /// assignment takes effect only if it runs before the first grid access.
        /// </summary>
        private static string _connectionString = "bootstrapgateways=~;ignoreKeyAppId=true";
        /// <summary>
        /// PublicationOnly lets concurrent first accesses each run the factory and connect, keeping
        /// only one result; a factory exception is not cached, so the next access tries to connect
        /// again.
        /// </summary>
        private static Lazy<SOS.Cache<string, AuthorizationRequest>> _sydavanCache
            = new Lazy<SOS.Cache<string, AuthorizationRequest>>(() =>
            {
                var connection = GridConnection.Connect(_connectionString);
                // Typed requests go through DefaultModuleSerialization in both directions.
                var cache = new CacheBuilder<string, AuthorizationRequest>("__AuthRequests", connection).SetSerialization(DefaultModuleSerialization.Serialize<AuthorizationRequest>, DefaultModuleSerialization.Deserialize<AuthorizationRequest>)
                .Build();
                return cache;
            }, LazyThreadSafetyMode.PublicationOnly);

        private static Lazy<SOS.Cache<string, string>> _sydavan64encodedCache
            = new Lazy<SOS.Cache<string, string>>(() =>
            {
                var connection = GridConnection.Connect(_connectionString);
                // Strings are stored without custom serialization.
                var cache = new CacheBuilder<string, string>("__AuthRequestsBase64", connection)
                .Build();
                return cache;
            }, LazyThreadSafetyMode.PublicationOnly);

       
        private readonly IMemoryCache _cache;
        private readonly ILogger<AuthRequestStore> _logger;
        /// <summary>
        /// Starts false; only UseMemoryCache turns it on, and nothing turns it back off.
        /// </summary>
        private bool _useMemoryCache;

        public AuthRequestStore(IMemoryCache cache, IConfiguration configuration, ILogger<AuthRequestStore> logger)
        {
            _cache = cache;
            _logger = logger;
            _useMemoryCache = false;
            // Overwrites the static connection string for all instances, falling back to the same
            // default as the field.
            _connectionString = configuration.GetValue<string>("Security:Authentication:DefaultAldatorConnectionString") ?? "bootstrapgateways=~;ignoreKeyAppId=true";
        }

        public void UseMemoryCache()
        {
            _useMemoryCache = true;
        }
        public async Task<bool> SaveAsync(string state, AuthorizationRequest request, TimeSpan? ttl = null)
        {
            _logger.LogDebug("Saving auth request with state {State}", state);
            if (_useMemoryCache)
            { 
                // In memory mode the TimeSpan sets an expiration relative to now, so the entry is
                // gone five minutes after saving when ttl is null, however often it is read.
                _cache.Set(state, request,   ttl ?? DefaultTtl);
                return true;    
            }

            var policy = _sydavanCache.Value.GetPolicyBuilder();
            policy.Timeout = ttl ?? DefaultTtl;
            // Sliding means each access renews the timeout in grid mode.
            policy.TimeoutType = TimeoutType.Sliding;
            var response =  await _sydavanCache.Value.AddOrUpdateAsync(state, request,policy.Build());
            // Only Added or Updated count as success; any other server result returns false.
            return response.Result == ServerResult.Added || response.Result == ServerResult.Updated;

        }

        public async Task<bool> SaveAsBase64StringAsync(string state, string request, TimeSpan? ttl = null)
        {
            _logger.LogDebug("Saving auth request with state {State}", state);
            if (_useMemoryCache)
            {
                // Memory mode uses the same key space as SaveAsync, so saving both forms under one
                // state leaves only the later value.
                _cache.Set(state, request, ttl ?? DefaultTtl);
                return true;
            }

            var policy = _sydavan64encodedCache.Value.GetPolicyBuilder();
            policy.Timeout = ttl ?? DefaultTtl;
            policy.TimeoutType = TimeoutType.Sliding;
            var response = await _sydavan64encodedCache.Value.AddOrUpdateAsync(state, request, policy.Build());
            return response.Result == ServerResult.Added || response.Result == ServerResult.Updated;
        }

        public async Task<AuthorizationRequest?> GetAsync(string state)
        {
            if (_useMemoryCache)
            {
                if (_cache.TryGetValue(state, out AuthorizationRequest? request))
                {
                    _logger.LogDebug("Retrieved and removed auth request with state {State}", state);
                    // Removing on the first hit makes the stored request single-use.
                    _cache.Remove(state); // One-time use
                    return request;
                }
            }
            else
            {
                var response = await _sydavanCache.Value.ReadAsync(state);
                if (response.Result == SOS.ServerResult.Retrieved)
                {
                    _logger.LogDebug("Retrieved and removed auth request with state {State}", state);
                    // Read and remove are separate awaited calls.
                    await _sydavanCache.Value.RemoveAsync(state); // One-time use
                    return response.Value;
                }

            }
            // Reached on any miss in either mode, including an entry whose time-to-live has
            // passed.
            _logger.LogWarning("Auth request with state {State} not found or expired", state);
            return null;
        }

        public async Task<string?> GetAsBase64StringAsync(string state)
        {
            if (_useMemoryCache)
            {
                if (_cache.TryGetValue(state, out string? request))
                {
                    _logger.LogDebug("Retrieved and removed auth request with state {State}", state);
                    _cache.Remove(state); // One-time use
                    return request;
                }
            }
            else
            {
                var response = await _sydavan64encodedCache.Value.ReadAsync(state);
                if (response.Result == ServerResult.Retrieved)
                {
                    _logger.LogDebug("Retrieved and removed auth request with state {State}", state);
                    // The removal result is discarded and the value is returned without waiting on
                    // it.
                    _ = _sydavan64encodedCache.Value.Remove(state); // One-time use
                    return response.Value;
                }

            }
            _logger.LogWarning("Auth request with state {State} not found or expired", state);
            return null;
        }
    }


}
