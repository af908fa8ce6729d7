/*
 * Runs for the host's lifetime and periodically asks IDatabaseSetupService to synchronize the
 * local database configuration with the shared store. Each pass creates a fresh DI scope so scoped
 * services are resolved anew. When the sync reports a restart is needed, the pass asks
 * IApplicationRestartCoordinator for one. Errors in a pass are logged and polling continues, while
 * cancellation of the stopping token ends the loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;
namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    public sealed class DBConfigPollingService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<DBConfigPollingService> _logger;
        private readonly IConfiguration _config;
        /// <summary>
        /// Zero means not yet read; ExecuteAsync fills it from configuration.
        /// </summary>
        private TimeSpan _pollingInterval = TimeSpan.Zero;
        /// <summary>
        /// Polling interval in seconds when configuration sets none.
        /// </summary>
        private readonly int _defaultPollingInterval = 20;


       
        

        public DBConfigPollingService(IServiceScopeFactory scopeFactory,
                                      IConfiguration config,
                                      ILogger<DBConfigPollingService> logger)
        {
            _scopeFactory = scopeFactory;
            _config = config;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Starting {Service}", nameof(DBConfigPollingService));
            
            // Read initial delay only once to avoid unnecessary configuration reads and logging.
            TimeSpan initialDelay = TimeSpan.Zero;
        
            if (_pollingInterval == TimeSpan.Zero)
            {
                // Defaults to 30 seconds, so with default settings the first sync runs 30 s after
                // start and then every 20 s.
                int seconds = _config.GetValue<int>("DatabaseConfigurationPolling:InitialDelaySeconds", 30);
                initialDelay = TimeSpan.FromSeconds(seconds);

                int pollInterval = _config.GetValue<int>("DatabaseConfigurationPolling:PollingIntervalSeconds", _defaultPollingInterval);
                _pollingInterval = TimeSpan.FromSeconds(pollInterval);
                _logger.LogInformation("Retrieved and set initial delays in secs for {Service}: {InitialDelay}", nameof(DBConfigPollingService), initialDelay.TotalSeconds);
                _logger.LogInformation("Retrieved and set polling interval for {Service}: {PollingInterval}", nameof(DBConfigPollingService), _pollingInterval.TotalSeconds);
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(initialDelay, stoppingToken);
                    // Reset so only the first pass waits the initial delay; later passes wait only
                    // the polling delay at the end of the loop.
                    initialDelay = TimeSpan.Zero;

                    // The scope is disposed at the end of each pass, releasing its scoped
                    // services.
                    using var scope = _scopeFactory.CreateScope();

                    var dbSetupService = scope.ServiceProvider.GetRequiredService<IDatabaseSetupService>();
                    _logger.LogTrace("Reading the database configuration object from the store ({NowUtc}).",
                                DateTime.UtcNow);

                    var syncResult = await dbSetupService.SynchronizeCurrentConfigurationAsync();

                    // RestartRequired is checked before State, so a restart request wins over any
                    // state. Other states without a restart are not logged.
                    if (syncResult.RestartRequired)
                    {
                        var restartCoordinator = scope.ServiceProvider.GetRequiredService<IApplicationRestartCoordinator>();

                        _logger.LogInformation(
                            "Database configuration was updated from AldaTor store. Restarting the service to activate the new configuration.");

                        restartCoordinator.RequestRestart(ApplicationRestartReason.DatabaseConfigurationChanged);
                    }
                    else if (syncResult.State == DatabaseConfigurationSyncState.InSync)
                    {
                        _logger.LogInformation(syncResult.Message);
                    }
                    else if (syncResult.State == DatabaseConfigurationSyncState.ConfigurationMissing)
                    {
                        _logger.LogWarning(syncResult.Message);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the initial delay or the sync leaves the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // The loop still waits the polling interval after an error, so a failing store
                    // is retried at the normal rate.
                    _logger.LogError(ex, "Error while polling for the database configuration.");
                }

                try
                {
                    // Runs after both successful and failed passes.
                    await Task.Delay(_pollingInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            _logger.LogInformation("Stopping {Service}", nameof(DBConfigPollingService));
        }
    }
}
