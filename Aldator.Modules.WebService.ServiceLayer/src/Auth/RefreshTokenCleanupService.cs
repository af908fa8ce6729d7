using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Aldator.Modules.WebService.DataLayer.EfIdentity;

namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    /// <summary>
    /// Use RefreshTokenCleanupService.
    /// </summary>
    public sealed class RefreshTokenCleanupOptions
    {
        /// <summary>
        /// How often the background job checks for stale tokens.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required] // satisfies the non-nullable rule
        public TimeSpan Interval { get; set; } = TimeSpan.FromHours(6);

        /// <summary>
        /// Keep expired tokens for at least this long so in-flight refresh/grace flows are safe.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public TimeSpan KeepExpiredFor { get; set; } = TimeSpan.FromDays(14);

        /// <summary>
        /// Keep revoked tokens for a separate (typically longer) period
        /// so we retain record for forensics/audits.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public TimeSpan KeepRevokedFor { get; set; } = TimeSpan.FromDays(14);

        /// <summary>
        /// Optional small jitter so multiple instances don’t hammer the DB at once.
        /// </summary>
        public bool EnableJitter { get; set; } = true;

        /// <summary>
        /// Maximum random delay added to the delay between cleanup attempts.
        /// </summary>
        public TimeSpan MaxJitter { get; set; } = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Background service cleaning up refresh tokens.
    /// </summary>
    public sealed class RefreshTokenCleanupService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IOptionsMonitor<RefreshTokenCleanupOptions> _options;
        private readonly ILogger<RefreshTokenCleanupService> _logger;
        private readonly Random _rng = new Random();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="scopeFactory">The service scope factory.</param>
        /// <param name="options">Refresh token options.</param>
        /// <param name="logger">Logger.</param>
        public RefreshTokenCleanupService(
            IServiceScopeFactory scopeFactory,
            IOptionsMonitor<RefreshTokenCleanupOptions> options,
            ILogger<RefreshTokenCleanupService> logger)
        {
            _scopeFactory = scopeFactory;
            _options = options;
            _logger = logger;
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Starting {Service} with initial options: {@Options}",
                nameof(RefreshTokenCleanupService), _options.CurrentValue);

            while (!stoppingToken.IsCancellationRequested)
            {
                // small startup jitter (optional)
                var opts = _options.CurrentValue;
                if (opts.EnableJitter && opts.MaxJitter > TimeSpan.Zero)
                {
                    var jitterMs = _rng.Next(0, (int)opts.MaxJitter.TotalMilliseconds);
                    try { await Task.Delay(jitterMs, stoppingToken); }
                    catch (OperationCanceledException) { break; }
                }

                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var identityContext = scope.ServiceProvider.GetRequiredService<AldatorIdentityDbContext>();

                    var now = DateTime.UtcNow;
                    _logger.LogInformation(
                        "Running refresh token cleanup at {NowUtc}. Cutoffs: expired < {ExpiredCutoff}, revoked < {RevokedCutoff}",
                        DateTime.UtcNow,
                        now - opts.KeepExpiredFor,
                        now - opts.KeepRevokedFor);

                    var deleted = await PurgeTokensFromDatabaseAsync(identityContext, opts.KeepExpiredFor, opts.KeepRevokedFor, stoppingToken);

                    _logger.LogInformation(
                        "Deleted {DeletedCount} refresh tokens " +
                        "(KeepExpiredFor={KeepExpiredFor}, KeepRevokedFor={KeepRevokedFor})",
                        deleted, opts.KeepExpiredFor, opts.KeepRevokedFor);
                }
                catch (OperationCanceledException) { /* shutting down */ break; }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error while cleaning up refresh tokens");
                }

                try { await Task.Delay(_options.CurrentValue.Interval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
            _logger.LogInformation("Stopping {Service}", nameof(RefreshTokenCleanupService));
        }

        private async Task<int> PurgeTokensFromDatabaseAsync(AldatorIdentityDbContext dbIdentityContext, TimeSpan keepExpiredFor, TimeSpan keepRevokedFor, CancellationToken ct = default)
        {
            var now = DateTime.UtcNow;
            var expiredCutoff = now - keepExpiredFor;
            var revokedCutoff = now - keepRevokedFor;

            return await dbIdentityContext.RefreshTokens
                .Where(t => (t.RevokedAtUtc == null && t.ExpiresAtUtc < expiredCutoff) || (t.RevokedAtUtc != null && t.RevokedAtUtc < revokedCutoff))
                .ExecuteDeleteAsync(ct);
        }
    }
}
