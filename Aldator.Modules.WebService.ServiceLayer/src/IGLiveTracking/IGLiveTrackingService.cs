/*
 * Keeps IGLiveTracker objects in a grid cache whose entries expire after a configurable timeout,
 * and passes expiry events to a callback supplied from outside. Initialize asks CacheFactory for
 * the cache and hands it BuildCache as the builder. BuildCache reads the timeout, stores the grid
 * connection and ties expiration events to whichever handler RegisterObjectExpirationEventHandler
 * last stored. Initialize does its work at most once per instance.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Client.GridDeployment;
using Aldator.Connectors.Common;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.IGLiveTracking
{
    public class IGLiveTrackingService : DeploymentCrudService<IGLiveTracker>, IIGLiveTrackingService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;
        private GridConnection _gridConnection;
        private bool _initialized = false;

        /// <summary>
        /// Entry lifetime in seconds, which BuildCache may replace from configuration just before
        /// it builds the cache.
        /// </summary>
        private int _igLiveTrackerObjectTimeoutSecs = 1800; //30 minutes by default

        public IGLiveTrackingService(DeploymentService deploymentService, IConfiguration configuration, ILogger<IGLiveTracker> logger) : base(deploymentService)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// The lambda in BuildCache reads this property each time an entry expires instead of
        /// capturing it once, so a handler registered after initialization still receives events.
        /// </summary>
        private Func<string, ExpirationType, Task<ObjectDisposition>> IgTrackerExpEventHandler { get; set; }

        protected override string CacheName => "__aldator_ig_live_tracking";

        protected override string GetKeyForItem(IGLiveTracker tracker)
        {
            if (tracker == null)
                throw new ArgumentNullException(nameof(tracker));

            // The null check must come first because the key is derived from IGName through
            // ToInvocationGridId.
            return tracker.IGName.ToInvocationGridId().ToString();
        }

        public GridConnection GridConnection => _gridConnection;

        protected override Cache<string, IGLiveTracker> BuildCache(GridConnection gridConnection, string cacheName)
        {
            _logger.LogInformation("[IGLiveTrackingService] The IGLiveTrackingService.BuildCache method is called.");

            if (_configuration != null)
            {
                try
                {
                    // A missing or non-numeric setting keeps the default of 1800; for example
                    // "600" makes entries expire after ten minutes.
                    if (int.TryParse(_configuration["IGLiveTrackerObjectTimeoutSecs"], out int timeoutSecs))
                        _igLiveTrackerObjectTimeoutSecs = timeoutSecs;

                }
                catch
                {

                }
            }


            _gridConnection = gridConnection;

            var cache = new CacheBuilder<string, IGLiveTracker>(cacheName, _gridConnection)
                .SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<IGLiveTracker>)
                .SetObjectTimeout(TimeSpan.FromSeconds(_igLiveTrackerObjectTimeoutSecs))
                .Build();

            _logger.LogInformation($"[IGLiveTrackingService] Setting up the expiration event handler for objects in the '{CacheName}' namespace (timeout: {_igLiveTrackerObjectTimeoutSecs} seconds).");
            ServiceEvents.SetExpirationHandler(cache, (expKey, expType) => { return IgTrackerExpEventHandler(expKey, expType); });

            return cache;
        }

        /// <summary>
        /// This hides the base Initialize rather than overriding it, so a call made through a
        /// DeploymentCrudService reference does not run this version.
        /// </summary>
        public new async Task Initialize(string connectionString)
        {
            if (!_initialized)
            {
                _logger.LogInformation("[IGLiveTrackingService] Initializing IGLiveTrackingService.");

                // Only BuildCache sets _gridConnection, so a non-null value means the cache
                // already exists and the factory call is skipped.
                if (_gridConnection == null)
                {
                    await CacheFactory<string, IGLiveTracker>.GetCacheAsync(connectionString, CacheName, BuildCache);
                }

                _initialized = true;
            }
        }

        public void RegisterObjectExpirationEventHandler(Func<string, ExpirationType, Task<ObjectDisposition>> asyncCallback)
        {
            _logger.LogInformation("[IGLiveTrackingService] Registering the expiration event handler callback.");
            IgTrackerExpEventHandler = asyncCallback;
        }
    }
}
