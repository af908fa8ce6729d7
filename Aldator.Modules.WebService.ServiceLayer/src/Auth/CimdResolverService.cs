/*
 * Turns an OAuth client whose client_id is an https URL into an IdentityClient.
 * ResolveCimdClientAsync first looks in a grid-backed cache keyed by that URL. On a miss,
 * FetchAndParseAsync rejects hosts that resolve to any address IsInternalAddress flags, reads at
 * most 64 KiB of JSON into CimdMetadata, checks the token endpoint auth settings and builds the
 * client. Both paths then require the requested redirect URI to match a registered one through
 * ValidateRedirectUri. A client is written to the cache only after passing that check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Aldator.Client;

namespace Aldator.Modules.WebService.ServiceLayer.Auth;

public class CimdResolverService : ICimdResolverService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<CimdResolverService> _logger;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Static, so one cache is shared by every instance: the first constructor to find it null
    /// builds it and later constructors reuse it. Entries are whole IdentityClient objects
    /// serialized as JSON.
    /// </summary>
    private static Aldator.Client.Cache<string, IdentityClient> _cimdCache = null;

    /// <summary>
    /// 65,536 bytes, enforced both on the declared Content-Length and on the bytes actually read.
    /// </summary>
    private const long _maxResponseBytes = 64 * 1024;

    /// <summary>
    /// Passed to SetObjectTimeout when the cache is built, bounding how long each entry is
    /// configured to live.
    /// </summary>
    private static TimeSpan _cacheObjectExpiration = TimeSpan.FromMinutes(10);

    public CimdResolverService(HttpClient httpClient, IConfiguration configuration, ILogger<CimdResolverService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _configuration = configuration;

        if (_cimdCache is null)
        {
            // Connection string for the store behind the cache, read only when the cache is first
            // created.
            string connection = _configuration["Security:Authentication:DefaultAldatorConnectionString"];
            var store = GridConnection.Connect(connection);
            _cimdCache = new CacheBuilder<string, IdentityClient>("__aldator_internal_identityClients", store)
                            .SetObjectTimeout(_cacheObjectExpiration)
                            .UseJsonSerialization()
                            .Build();
        }
    }
    public async Task<IdentityClient> ResolveCimdClientAsync(Uri clientIdUri, string requestedRedirectUri)
    {
        _logger.LogInformation($"ResolveCimdClient: Processing client {clientIdUri.ToString()}");
        // Only https URLs are fetched; any other scheme returns null before the cache or network
        // is touched.
        if (clientIdUri.Scheme != "https")
        {
            _logger.LogWarning("Rejected CIMD client_id with non-https scheme: {Url}", clientIdUri);
            return null;
        }
        // AbsoluteUri is the normalized form of the URL, so spellings that normalize alike share
        // one entry, with the prefix cimd: in front.
        var cacheKey = "cimd:" + clientIdUri.AbsoluteUri;
        if (_cimdCache is not null)
        {
            var response = _cimdCache.Read(cacheKey);
            if (response.Result == ServerResult.Retrieved)
            {
                var cachedClient = response.Value;
                _logger.LogInformation("ResolveCimdClient: Key was found.");
                // A cache hit still checks the redirect URI, because the entry was stored after
                // matching an earlier request's redirect URI and this request may ask for a
                // different one.
                return ValidateRedirectUri(cachedClient, requestedRedirectUri) ? cachedClient : null;
            }
            _logger.LogInformation("ResolveCimdClient: Key was NOT found, we will fetch and parse");
            // Any read result other than Retrieved leads to a fetch. A null here covers every
            // rejection inside FetchAndParseAsync and is returned without caching, so a failing
            // URL is fetched again on the next call.
            var client = await FetchAndParseAsync(clientIdUri);
            if (client is null)
            {
                return null;
            }
            _logger.LogInformation($"ResolveCimdClient: Validate the redirect URI {requestedRedirectUri}");
            if (!ValidateRedirectUri(client, requestedRedirectUri))
            {
                _logger.LogWarning(
                    "CIMD document at {Url} did not list requested redirect_uri {RedirectUri}",
                    clientIdUri, requestedRedirectUri);
                return null;
            }
            _logger.LogInformation("ResolveCimdClient: The redirectURI was validated.");
            // Written only after redirect validation passes, so a document lacking the requested
            // redirect is never cached.
            _cimdCache.AddOrUpdate(cacheKey, client);
            return client;
        }
        else
        {
            // Reached only if the constructor left the static cache null.
            _logger.LogError("The Cache<string, IdentityClient> instance is null");
            return null;
        }
    }

    /// <summary>
    /// Returns null for every rejection instead of throwing. DNS, HTTP status, size and JSON errors
    /// are caught inside the try, while missing redirect_uris and unsupported auth settings are
    /// checked after it.
    /// </summary>
    private async Task<IdentityClient> FetchAndParseAsync(Uri clientIdUri)
    {
        CimdMetadata metadata;
        try
        {
            _logger.LogInformation($"FetchAndParse: {clientIdUri.ToString()}");

            var addresses = await Dns.GetHostAddressesAsync(clientIdUri.DnsSafeHost);
            // An empty resolution counts as internal. A single internal address among several
            // public ones is enough to reject.
            if (addresses.Length == 0 || addresses.Any(IsInternalAddress))
            {
                _logger.LogWarning("CIMD client_id {Url} resolves to a non-public address", clientIdUri);
                return null;
            }

            // ResponseHeadersRead returns once headers arrive, so the Content-Length check below
            // can reject an oversized body before it is downloaded.
            using var response = await _httpClient.GetAsync(clientIdUri, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("CIMD fetch for {Url} returned {StatusCode}", clientIdUri, response.StatusCode);
                return null;
            }

            // Content-Length can be absent, in which case only the read loop below enforces the
            // limit.
            if (response.Content.Headers.ContentLength is { } len && len > _maxResponseBytes)
            {
                _logger.LogWarning("CIMD document at {Url} exceeds size limit ({Length} bytes)", clientIdUri, len);
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync();
            // One byte larger than the limit: a body of exactly 65,536 bytes passes, while
            // anything longer fills the buffer to 65,537 and fails the check below.
            var buffer = new byte[_maxResponseBytes + 1];
            int total = 0, read;
            // Stops when ReadAsync returns 0 at end of stream or when the buffer is full, so at
            // most 65,537 bytes are ever read.
            while (total < buffer.Length && (read = await stream.ReadAsync(buffer, total, buffer.Length - total)) > 0)
                total += read;
            if (total > _maxResponseBytes)
            {
                _logger.LogWarning("CIMD document at {Url} exceeds size limit ({Length} bytes)", clientIdUri, total);
                return null;
            }
            // Only the filled part of the buffer is parsed. A JSON body of null gives null
            // metadata, which the redirect_uris check then rejects.
            metadata = JsonSerializer.Deserialize<CimdMetadata>(buffer.AsSpan(0, total));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch/parse CIMD document at {Url}", clientIdUri);
            return null;
        }

        // Without redirect_uris, ValidateRedirectUri would have nothing to match, so the document
        // is rejected.
        if (metadata?.RedirectUris == null || metadata.RedirectUris.Length == 0)
        {
            _logger.LogWarning("CIMD document at {Url} is missing redirect_uris", clientIdUri);
            return null;
        }


        // --- token endpoint authentication ---
        var authMethod = metadata.TokenEndpointAuthMethod ?? "none";  // default to none if client doesn't specify
        // Compared case-sensitively, and only these two values pass; for example,
        // client_secret_basic is rejected.
        if (authMethod != "none" && authMethod != "private_key_jwt")
        {
            _logger.LogWarning("CIMD document at {Url} requested unsupported token_endpoint_auth_method {Method}",
                               clientIdUri, authMethod);

            return null;
        }

        if (authMethod == "private_key_jwt")
        {
            // A missing alg also fails. OAuthClientAuthenticatorService repeats this check and the
            // jwks_uri check when the client authenticates.
            if (!string.Equals(metadata.TokenEndpointAuthSigningAlg, "RS256", StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "CIMD client {Url} requested unsupported signing algorithm {Alg}",
                    clientIdUri,
                    metadata.TokenEndpointAuthSigningAlg);

                return null;
            }
            if (string.IsNullOrWhiteSpace(metadata.JwksUri))
            {
                _logger.LogWarning(
                    "CIMD client {Url} uses private_key_jwt but provides no jwks_uri.",
                    clientIdUri);
                return null;
            }
        }

        // --- validation end ---

        // --- populate client ---
        _logger.LogInformation($"FetchAndParse: Create an IdentityClient.");
        // Derived from configuration on every parse.
        var internalLoginFormUrl = GetDefaultInternalLoginUrl();
        // ClientId is the normalized URL, which OAuthClientAuthenticatorService requires as the
        // assertion's issuer and sub. Scopes come from the space-separated scope string: only a
        // missing scope falls back to the four defaults, while an empty string gives an empty
        // list. PKCE with S256 is required for every client built here.
        var client = new IdentityClient
        {
            ClientId = clientIdUri.AbsoluteUri,
            RedirectUris = metadata.RedirectUris?.ToList() ?? new List<string>(),
            AllowedScopes = metadata.Scope?.Split(' ', StringSplitOptions.RemoveEmptyEntries)?.ToList() ??
                            new List<string> { "openid", "profile", "api.read", "api.write" },
            RequirePkce = true,
            RequireS256 = true,
            AccessTokenLifetime = 3600,
            AbsoluteRefreshTokenLifetime = 172800,
            SlidingRefreshTokenLifetime = 86400,
            TokenEndpointAuthMethod = authMethod,
            TokenEndpointAuthSigningAlg = metadata.TokenEndpointAuthSigningAlg,
            InternalLoginFormUri = internalLoginFormUrl,
            JwksUri = metadata.JwksUri,
        };

        return client;
    }

    /// <summary>
    /// Returns true for loopback, the unspecified addresses, IPv6 link-local, IPv4 with first byte
    /// 0 and IPv4 169.254.x.x. IPv4-mapped IPv6 addresses are unwrapped first, so a mapped loopback
    /// is judged as IPv4 loopback.
    /// </summary>
    private static bool IsInternalAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal;
        // Only IPv4 reaches here, so the array has four bytes and b[1] is in range.
        var b = address.GetAddressBytes();
        return b[0] == 0 || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// Trims trailing slashes and backslashes from the issuer, then replaces a trailing "auth" with
    /// "login/form", so ".../auth/" becomes ".../auth" and then ".../login/form". An issuer not
    /// ending in "auth" comes back trimmed but otherwise unchanged. A null or empty issuer is
    /// returned as is.
    /// </summary>
    private string GetDefaultInternalLoginUrl()
    {
        var issuer = _configuration["Security:Authentication:ValidIssuer"];
        if (!string.IsNullOrEmpty(issuer))
        {
            issuer = issuer.TrimEnd('\\', '/');
            var tempCount = issuer.Length;
            if (issuer?.EndsWith("auth") == true)
            {
                issuer = issuer.Substring(0, tempCount - 4);

                issuer = issuer + "login/form";
            }
        }
        return issuer;
    }

    /// <summary>
    /// A registered URI matches when scheme, host and path agree, with a trailing slash on either
    /// path ignored. The port must also agree, unless the registered URI is loopback, in which case
    /// any port matches. Query and fragment are not compared.
    /// </summary>
    private static bool ValidateRedirectUri(IdentityClient client, string requestedRedirectUri)
    {
        // Null means the caller has no redirect to check, so any client is accepted.
        if (requestedRedirectUri is null) return true; // No context to validate against

        // A relative or malformed requested URI is rejected.
        if (!Uri.TryCreate(requestedRedirectUri, UriKind.Absolute, out var requested))
            return false;

        return client.RedirectUris.Any(registered =>
            Uri.TryCreate(registered, UriKind.Absolute, out var uri) &&
            uri.Scheme == requested.Scheme &&
            uri.Host == requested.Host &&
            (uri.Port == requested.Port || uri.IsLoopback) &&
            uri.AbsolutePath.TrimEnd('/') == requested.AbsolutePath.TrimEnd('/'));
    }
}
