using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.StoreChecker
{

    /// <summary>
    /// This class contains logic for checking the Store connection.
    /// </summary>
    public class StoreCheckerService : IStoreCheckerService
    {
        private ILogger<StoreCheckerService> _logger;
        private PeriodicTimer _periodicTimer;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // Cache variables
        private GridConnection _gridConnection;
        private Cache<string, string> _cache;

        // Used to determine the store readiness 
        private bool _isStoreReady;

        /// <summary>
        /// Initializes a new instance of the <see cref="StoreCheckerService"/> class.
        /// </summary>
        /// <param name="logger">The logger used for logging within the instance.</param>
        public StoreCheckerService(ILogger<StoreCheckerService> logger)
        {
            _logger = logger;

            InitializeConnection();

            // Create a timer that runs a cache connection check every 5 seconds asynchronously
            StartTimerAsync();
        }

        /// <summary>
        /// Retrieves the store status and returns a StoreStatusResult indicating the store's readiness.
        /// If the store is not ready, the method logs an error message and returns StoreStatusResult.NotReady.
        /// </summary>
        /// <returns>A StoreStatusResult indicating the store's readiness.</returns>
        public StoreStatusResult GetStoreStatus()
        {
            if (_isStoreReady)
            {
                return StoreStatusResult.Ready;
            }
            else
            {
                _logger.LogError("The store is NOT ready.");
                return StoreStatusResult.NotReady;
            }
        }

        /// <summary>
        /// Retrieves the action result based on the store connection status.
        /// </summary>
        /// <returns>The action result representing the status code of the store connection.</returns>
        public IActionResult GetActionResultFromStoreConnection()
        {
            var storeStatus = GetStoreStatus();

            return storeStatus switch
            {
                StoreStatusResult.Ready => null!,
                StoreStatusResult.NotReady => new StatusCodeResult(StatusCodes.Status503ServiceUnavailable),
                StoreStatusResult.Unknown => new StatusCodeResult(StatusCodes.Status502BadGateway),
                _ => new StatusCodeResult(StatusCodes.Status500InternalServerError),
            };

        }





        #region Private methods

        /// <summary>
        /// Initializes the cache connection by connecting to the grid using the provided connection string.
        /// If the cache is not created, a new Cache<string, string> will be created.
        /// </summary>
        private void InitializeConnection()
        {
            try
            {
                if (_cache == null)
                {
                    if (_gridConnection == null)
                    {
                        _gridConnection = GridConnection.Connect("bootstrapGateways=~;ignoreKeyAppId=true");
                    }


                    _cache = new CacheBuilder<string, string>("__aldator_store_checker", _gridConnection).Build();

                    var cacheResult = _cache.Read("myDummyKey").Result;

                    if (cacheResult == ServerResult.NotFound)
                    {
                        _isStoreReady = true;
                    }
                    else
                    {
                        _isStoreReady = false;
                    }
                }
            }
            catch (Exception)
            {
                _cache = null;
            }
            _logger.LogInformation($"The StoreCheckerService is initialized. Store readiness is: {_isStoreReady}.");
        }

        /// <summary>
        /// Attempts to create a cache by connecting to the grid using the provided connection string.
        /// </summary>
        private async Task<bool> AttemptCacheCreationAsync()
        {
            try
            {
                if (_cache == null)
                {
                    if (_gridConnection == null)
                    {
                        _gridConnection = await GridConnection.ConnectAsync("bootstrapGateways=~;ignoreKeyAppId=true");
                    }

                    _cache = new CacheBuilder<string, string>("__aldator_store_checker", _gridConnection).Build();
                }
            }
            catch (Exception)
            {
                _cache = null;
                return false;
            }

            return true;
        }

        // This method starts a timer that checks the store's status by attempting to create the cache from the Store Checker Cache.
        private async Task StartTimerAsync()
        {
            // Call back every 5 seconds
            _periodicTimer = new PeriodicTimer(TimeSpan.FromSeconds(5));

            while (await _periodicTimer.WaitForNextTickAsync(_cts.Token))
            {
                await CheckStoreStatusAsync();
            }
        }

        // This method checks the store's status by attempting to create the cache from the Store Checker Cache.
        private async Task CheckStoreStatusAsync()
        {
            try
            {
                if (await AttemptCacheCreationAsync())
                {
                    var testRead = await _cache.ReadAsync("myDummyKey");

                    if (testRead.Result == ServerResult.NotFound)
                    {
                        _isStoreReady = true;
                    }
                    else
                    {
                        _isStoreReady = false;
                    }
                }
                else
                {
                    _isStoreReady = false;
                }

            }
            catch (Exception)
            {
                _isStoreReady = false;
            }
        }

        private void Stop()
        {
            _cts.Cancel();
        }

        #endregion Private methods
    }
}
