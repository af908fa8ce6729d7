/*
 * Stores issued authorization codes with their grant details, either in a per-instance
 * ConcurrentDictionary or in a shared grid cache. Expiry travels on each AuthorizationCode: Get
 * compares ExpiresAtUtc with the current UTC time and, in either mode, deletes a stale entry and
 * returns null, since neither Save path sets a cache timeout. Get does not consume a code; Remove
 * does that. The bool constructor or UseMemory chooses memory mode, while the configuration
 * constructor only sets the shared connection string and leaves grid mode on.
 */
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Aldator.Client;
using Aldator.Modules.Common;
using SOS = Aldator.Client;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    // ---------- Models ----------
    public class AuthorizationCode
    {
        public required string UserId { get; set; }
        public required string ClientId { get; set; }
        public string? Scope { get; set; }
        public required string RedirectUri { get; set; }
        public string? CodeChallenge { get; set; }
        public string CodeChallengeMethod { get; set; } = "S256";
        public string? Nonce { get; set; }
        public string SessionId { get; set; } = string.Empty;
        /// <summary>
        /// Evaluated when the object is created, so a code expires five minutes after its
        /// AuthorizationCode is built unless the caller sets it.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; } = DateTime.UtcNow.AddMinutes(5);
        /// <summary>
        /// Defaults to the creation time when no login time is given.
        /// </summary>
        public DateTime AuthTimeUtc { get; set; } = DateTime.UtcNow;
    }

    public class AuthorizationCodeStore : IAuthorizationCodeStore
    {
        private static string _connectionString = "bootstrapgateways=~;ignoreKeyAppId=true";
        private static Lazy<SOS.Cache<string, AuthorizationCode>> _sydavanCache
            = new Lazy<SOS.Cache<string, AuthorizationCode>>(() =>
            {
                var connection = GridConnection.Connect(_connectionString);
                var cache = new CacheBuilder<string, AuthorizationCode>("__AuthorizationCodeInfos", connection)
                .SetSerialization(DefaultModuleSerialization.Serialize<AuthorizationCode>, DefaultModuleSerialization.Deserialize<AuthorizationCode>)
                .Build();
                return cache;
            }, LazyThreadSafetyMode.PublicationOnly);

        private bool _useMemory;
        /// <summary>
        /// Per instance, so two stores in memory mode see different codes.
        /// </summary>
        private readonly ConcurrentDictionary<string, AuthorizationCode> _codes = new();
        /// <summary>
        /// A null configuration is tolerated and leaves the connection string at its current value.
        /// </summary>
        public AuthorizationCodeStore(IConfiguration configuration)
        {
            if (configuration != null)
            {
                _connectionString = configuration.GetValue<string>("Security:Authentication:DefaultAldatorConnectionString") ?? "bootstrapgateways=~;ignoreKeyAppId=true";
            }
        }

        /// <summary>
        /// Does not touch the shared connection string.
        /// </summary>
        public AuthorizationCodeStore(bool useMemoryCache)
        {
            _useMemory = useMemoryCache;
        }

        public bool Save(string code, AuthorizationCode info)
        {
            if (_useMemory)
            {
                // An existing entry for the same code is overwritten.
                _codes[code] = info;
                return true;
            }
            var response = _sydavanCache.Value.AddOrUpdate(code, info);
            return response.Result == ServerResult.Added || response.Result == ServerResult.Updated;
        }

        public void UseMemory()
        {
            _useMemory = true;
        }

        public AuthorizationCode? Get(string code)
        {
            if (_useMemory)
            {
                if (_codes.TryGetValue(code, out var info))
                {
                    // The comparison is strict: a code whose expiry equals the current time is
                    // still returned.
                    if (info.ExpiresAtUtc < DateTime.UtcNow)
                    {
                        _codes.TryRemove(code, out _);//Cache auto expiration not implemented in memory mode
                        return null;
                    }
                    return info;
                }
            }
            else
            {
                var response = _sydavanCache.Value.Read(code);
                if (response.Result == ServerResult.Retrieved)
                {
                    var info = response.Value;
                    if (info.ExpiresAtUtc < DateTime.UtcNow)
                    {
                        // The removal result is ignored; the caller gets null either way.
                        _sydavanCache.Value.Remove(code);
                        return null;
                    }
                    return info;
                }
            }

            return null;


        }

        public bool Remove(string code)
        {
            if (_useMemory)
            {
                _codes.TryRemove(code, out _);
                return true;
            }

            var result = _sydavanCache.Value.Remove(code);
            // NotFound counts as success, so removing an absent code returns true, as memory mode
            // always does.
            return result.Result == ServerResult.Removed || result.Result == ServerResult.NotFound;
        }
    }
}
