/*
 * Tracks which server (gateway) owns each of 1024 regions, and hands callers the gateway to use
 * for a key, a host or event handling. At startup a local client asks the local service for the
 * gateway list and then finds which listed gateway is this host. A remote client walks the
 * configured bootstrap gateways, with retries. Both paths pass the server's response to
 * UpdateGateways, which rebuilds the region table and the IP map together and installs them only
 * when every region has an owner. Later, CheckGatewayVersion and ForceGatewayRetrieval fetch the
 * list again, and GetGatewayFor falls back to random live gateways or a last-ditch reset when the
 * mapped gateway has failed. All shared maps are read and replaced under one lock, most operations
 * come in matching blocking and async forms, and an optional background loop pings idle
 * connections every five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Client.Net.Messaging;
using Aldator.Collections;
using Microsoft.Extensions.Logging;
using Aldator.Client.Config;

namespace Aldator.Client.Net
{
    /// <summary>
    /// This is the main connection logic that manages all the gateways in the grid.
    /// </summary>
    /// <remarks>
    /// The primary features include:
    /// 1. Conditional updating of gateway and partition map information via version number
    /// 2. Asynchronous (scatter-gather) IO to all gateways
    /// 3. Retry logic for failed connectivity
    /// </remarks>
    internal class GatewayMultiplexer
    {
        #region fields

        /// <summary>
        /// Upper bound on passes through the local-service retry loops, which sleep about one
        /// second between passes. When BootstrapConnectTimeout is zero, this count is the only
        /// limit.
        /// </summary>
        private static readonly int _maxLocalRetrieveGatewayAttempts = 20;

        /// <summary>
        /// Connection settings read on every path. LastDitchGatewayReset also clears and refills
        /// its BootstrapGateways list, so later bootstrap or reset passes see the refreshed
        /// entries.
        /// </summary>
        private GridConnection _connectionConfig;

        // _critSec protects these:
        private Gateway[] _regionToGateway = new Gateway[RegionMapper.RegionCount];
        /// <summary>
        /// Host ID reported by the local bootstrap gateway. It is set by the local refresh loops
        /// and stays IPAddress.None for remote clients.
        /// </summary>
        private IPAddress _localHostIp = IPAddress.None;
        /// <summary>
        /// Key in _ipToGateway of the gateway that runs on this host. It stays IPAddress.None for
        /// remote clients, which is how GetLocalGateway detects a remote caller.
        /// </summary>
        private IPAddress _localGatewayIp = IPAddress.None;
        /// <summary>
        /// Live gateways keyed by address, using a comparer built for IPAddress. The dictionary can
        /// also return a random value, with or without a predicate, which the failover paths use.
        /// </summary>
        private RouletteDictionary<IPAddress, Gateway> _ipToGateway = new RouletteDictionary<IPAddress, Gateway>(new IPAddressEqualityComparer());

        // Indicates how recent the gateway map is.  Note that a sawtooth pattern is normal as we use the
        // version # mechanism to do conditional fetch of the gateway & region map information.  When
        // the number is smaller it indicates that we did a conditional update and the version number in
        // the server has not kept pace with our client's version number (i.e. nothing changed.)
        private DateTime _lastGatewayRefreshTime = DateTime.MinValue;

        /// <summary>
        /// Single lock for both maps and the gateway Version and Failed flags it guards. Code
        /// enters it in a try block and exits it in finally, so every exit path releases it.
        /// </summary>
        private readonly LeanMonitor _critSec = new LeanMonitor();

        /// <summary>
        /// Sent with every gateway-list request, so the server can tailor the list to private
        /// gateway mode.
        /// </summary>
        private readonly bool _usePrivateGateways;

        private readonly ILogger _logger;

        #endregion

        #region ctor

        /// <summary>
        /// Reads only the local-client flag and the gateway mode here; no network work happens
        /// until Startup or StartupAsync is called.
        /// </summary>
        public GatewayMultiplexer(GridConnection connectionConfig)
        {
            if (connectionConfig == null)
            {
                // A null configuration is rejected immediately, because every later method
                // dereferences it.
                throw new ArgumentNullException(nameof(connectionConfig));
            }

            _connectionConfig = connectionConfig;

            _logger = GridConnection.LoggerFactory.CreateLogger<GatewayMultiplexer>();

            // Fixed for the lifetime of the instance; it chooses the bootstrap path and the
            // meaning of IPAddress.None in GetGateway.
            IsLocalClient = connectionConfig.IsLocalClient;
            _usePrivateGateways = (connectionConfig.GatewayMode == GatewayMode.Private);
        }


        /// <summary>
        /// Identify methods used on a client in dotnetcore/dotnet5+
        /// </summary>
        public async Task StartupAsync()
        {
            // Order matters: the gateway map and _localHostIp must be filled before
            // FindLocalGatewayAsync can match this host against them.
            if (IsLocalClient)
            {
                _logger.LogInformation($"Connecting as local client.");
                await RefreshGatewaysFromLocalhostAsync().ConfigureAwait(false);
                await FindLocalGatewayAsync().ConfigureAwait(false);
            }
            else
            {
                _logger.LogInformation("Connecting as a remote client.");
                await RefreshRemoteGatewaysFromBootstrapAsync().ConfigureAwait(false);
            }

            // A zero or negative idle time disables the keepalive loop entirely.
            if(_connectionConfig.KeepaliveIdleTime > TimeSpan.Zero)
            {
                StartKeepaliveTimer();
            }
        }

#pragma warning disable CA1822 // Mark members as static
        /// <summary>
        /// Blocking twin of StartupAsync, with the same order of steps: refresh the map, identify
        /// the local gateway for local clients, then start keepalive.
        /// </summary>
        public void Startup()
        {
            if (IsLocalClient)
            {
                _logger.LogInformation($"Connecting as local client.");
                RefreshGatewaysFromLocalhost();
                FindLocalGateway();
            }
            else
            {
                _logger.LogInformation("Connecting as a remote client.");
                RefreshRemoteGatewaysFromBootstrap();
            }

            if (_connectionConfig.KeepaliveIdleTime > TimeSpan.Zero)
            {
                StartKeepaliveTimer();
            }
        }
#pragma warning restore CA1822

        #endregion

        #region bootstrapping-and-gateway-mapping-methods

        /// <summary>
        /// Set once in the constructor from the configuration; the setter is private, so no other
        /// code can change the mode.
        /// </summary>
        public bool IsLocalClient { get; private set; }

        /// <summary>
        /// Exposes the host ID found during local bootstrap; it is IPAddress.None for remote
        /// clients.
        /// </summary>
        internal IPAddress LocalHostIp => _localHostIp;

        /// <summary>
        /// Tries each configured bootstrap gateway in turn until one returns a complete gateway
        /// list, repeating the whole sweep up to MaxBootstrapRetries more times. Non-connectivity
        /// errors abort at once.
        /// </summary>
        private void RefreshRemoteGatewaysFromBootstrap()
        {
            Dictionary<IPAddress, GatewayMessage> gatewayResponse = null;
            var bootstrapExceptions = new List<Exception>();

            // The first loop over bootstrap gateways tries to connect and get the gateway list without retrying.
            // If all the connects fail, set a flag to retry.
            int maxBootstrapAttempts = 1 + _connectionConfig.MaxBootstrapRetries;

            // Example: with MaxBootstrapRetries = 2 there are three sweeps over all bootstrap
            // gateways, with BootstrapRetryDelay between sweeps.
            for (int bootstrapAttempt = 0; bootstrapAttempt < maxBootstrapAttempts; ++bootstrapAttempt)
            {
                foreach (var gwConfig in _connectionConfig.BootstrapGateways)
                {
                    // A fresh temporary Gateway is built for each configuration on every sweep.
                    // Whether it is kept depends on whether its address was known without DNS.
                    var gw = new Gateway(gwConfig, _connectionConfig.MaxPoolSize, _connectionConfig.UseSecure, _connectionConfig.AllowUntrusted, GetCertCommonName(gwConfig), _connectionConfig.KeepaliveIdleTime, _connectionConfig.LocalIP, _logger);

                    try
                    {
                        // Disposing the connection at the end of the block returns or closes it,
                        // even when retrieval throws.
                        using (var conn = gw.GetConnection())
                        {
                            // Bootstrap connect uses the bootstrap connect timeout.
                            conn.GetStream(_connectionConfig.BootstrapConnectTimeout);
                            // Sends the gateway-list request and parses the reply. Transport
                            // failures surface here as connectivity exceptions, which the catch
                            // blocks below handle.
                            gatewayResponse = RetrieveGateways(conn);

                            // If we didn't need to call Dns.GetHostEntry, make sure to add it to our map. If we used Dns, the IPAddress
                            // will get populated by UpdateGateways later, so no need to add to the list.
                            if (gw.IP != IPAddress.None)
                            {
                                try
                                {
                                    _critSec.Enter();
                                    // Registering the bootstrap gateway under its own IP before
                                    // UpdateGateways lets that method find and reuse it, so its
                                    // open connection pool carries over instead of being rebuilt.
                                    if (!_ipToGateway.ContainsKey(gw.IP))
                                    {
                                        _ipToGateway.Add(gw.IP, gw);
                                    }
                                    else
                                    {
                                        gw.Shutdown();
                                    }
                                }
                                finally
                                {
                                    _critSec.Exit();
                                }
                            }
                            else
                            {
                                // Without a literal IP the gateway cannot be keyed. UpdateGateways
                                // will create a separate gateway for the resolved address, so this
                                // temporary one is released.
                                gw.Shutdown();
                            }

                            // Throws NotReadyException when any region lacks an owner. That
                            // exception is caught below, and the loop moves on to the next
                            // bootstrap gateway.
                            UpdateGateways(gatewayResponse);

                            _logger.LogInformation("Successfully connected to store using bootstrap gateway {Host}", gwConfig.Host);
                            // Leaves only the foreach; the non-null gatewayResponse then breaks
                            // the outer attempt loop.
                            break;
                        }
                    }
                    catch (NotReadyException nrex)
                    {
                        // The endpoint itself is healthy (Accept -> gateway list request sent) but its
                        // region map has not been populated (still joining or load-balancing in progress).
                        // NotReadyException is a ConnectivityException and therefore retried by the entire
                        // bootstrap loop, so log at Warning for visibility even with retries enabled.
                        _logger.LogWarning("Bootstrap gateway {Host} has incomplete region map and may still be joining or load balancing. Trying next gateway.", gwConfig.Host);
                        // Clearing the response keeps the outer loop from treating this gateway as
                        // a success.
                        gatewayResponse = null;
                        bootstrapExceptions.Add(nrex);
                    }
                    catch (Exception ex) when (MessagingHelper.IsConnectivityException(ex))
                    {
                        _logger.LogWarning("Unable to connect to bootstrap gateway {Host}. Trying next gateway.", gwConfig.Host);
                        gatewayResponse = null;
                        // Releases the temporary gateway before the next configuration is tried,
                        // so failed attempts do not leave it open.
                        gw.Shutdown();
                        bootstrapExceptions.Add(ex);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Any other error, such as a protocol or parsing failure, is logged with
                        // its stack and rethrown, ending bootstrap without further sweeps.
                        _logger.LogError(ex, "Error connecting to bootstrap gateway {Host}", gwConfig.Host);                        

                        // Non connectivity exceptions are thrown immediately and don't retry.
                        throw;
                    }
                }

                // A successful gateway in this sweep ends all sweeps.
                if (gatewayResponse != null)
                {
                    break;
                }
                else
                {
                    // No delay follows the final sweep, so failure is reported as soon as the last
                    // gateway has been tried.
                    if (bootstrapAttempt + 1 < maxBootstrapAttempts)
                    {
                        _logger.LogTrace("Bootstrap attempt {BootstrapAttempt} unable to connect to any gateways. Retrying all gateways.", bootstrapAttempt + 1);
                        Thread.Sleep(_connectionConfig.BootstrapRetryDelay);
                    }
                }
            }

            // All connectivity and not-ready errors collected across every sweep are wrapped
            // together, so the caller can see each gateway's reason.
            if (gatewayResponse == null)
            {
                _logger.LogError("Unable to connect to any bootstrap gateways specified in connection string.");
                throw new AldatorServiceUnavailableException(new AggregateException(bootstrapExceptions));
            }
        }

        /// <summary>
        /// Async form of the bootstrap sweep, with identical retry rules; it waits with Task.Delay
        /// instead of blocking the thread.
        /// </summary>
        private async Task RefreshRemoteGatewaysFromBootstrapAsync()
        {
            Dictionary<IPAddress, GatewayMessage> gatewayResponse = null;
            var bootstrapExceptions = new List<Exception>();

            // The first loop over bootstrap gateways tries to connect and get the gateway list without retrying.
            // If all the connects fail, set a flag to retry.
            int maxBootstrapAttempts = 1 + _connectionConfig.MaxBootstrapRetries;

            for (int bootstrapAttempt = 0; bootstrapAttempt < maxBootstrapAttempts; ++bootstrapAttempt)
            {
                foreach (var gwConfig in _connectionConfig.BootstrapGateways)
                {
                    // Create a new client that can connect to this gateway
                    var gw = new Gateway(gwConfig, _connectionConfig.MaxPoolSize, _connectionConfig.UseSecure, _connectionConfig.AllowUntrusted, GetCertCommonName(gwConfig), _connectionConfig.KeepaliveIdleTime, _connectionConfig.LocalIP, _logger);
                    try
                    {
                        // No cancellation token is passed; only the connect timeout and the retry
                        // count limit the wait.
                        using (var conn = await gw.GetConnectionAsync(CancellationToken.None).ConfigureAwait(false))
                        {
                            // Bootstrap connect uses the bootstrap connect timeout.
                            await conn.GetStreamAsync(_connectionConfig.BootstrapConnectTimeout).ConfigureAwait(false);

                            gatewayResponse = await RetrieveGatewaysAsync(conn).ConfigureAwait(false);

                            // If we didn't need to call Dns.GetHostEntry, make sure to add it to our map. If we used Dns, the IPAddress
                            // will get populated by UpdateGateways later, so no need to add to the list.
                            if (gw.IP != IPAddress.None)
                            {
                                try
                                {
                                    _critSec.Enter();
                                    if (!_ipToGateway.ContainsKey(gw.IP))
                                    {
                                        _ipToGateway.Add(gw.IP, gw);
                                    }
                                    else
                                    {
                                        gw.Shutdown();
                                    }
                                }
                                finally
                                {
                                    _critSec.Exit();
                                }
                            }
                            else
                            {
                                gw.Shutdown();
                            }

                            // As in the blocking form, an incomplete region map throws
                            // NotReadyException here, and the sweep continues with the next
                            // gateway.
                            UpdateGateways(gatewayResponse);

                            _logger.LogInformation("Successfully connected to store using bootstrap gateway {Host}", gwConfig.Host);
                            break;
                        }
                    }
                    catch (NotReadyException nrex)
                    {
                        // The endpoint itself is healthy (Accept -> gateway list request sent) but its
                        // region map has not been populated (still joining or load-balancing in progress).
                        // NotReadyException is a ConnectivityException and therefore retried by the entire
                        // bootstrap loop, so log at Warning for visibility even with retries enabled.
                        _logger.LogWarning("Bootstrap gateway {Host} has incomplete region map and may still be joining or load balancing. Trying next gateway.", gwConfig.Host);
                        gatewayResponse = null;
                        bootstrapExceptions.Add(nrex);
                    }
                    catch (Exception ex) when (MessagingHelper.IsConnectivityException(ex))
                    {
                        _logger.LogWarning("Unable to connect to bootstrap gateway {Host}. Trying next gateway.", gwConfig.Host);
                        gatewayResponse = null;
                        gw.Shutdown();
                        bootstrapExceptions.Add(ex);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error connecting to bootstrap gateway {Host}", gwConfig.Host);

                        // Non connectivity exceptions are thrown immediately and don't retry.
                        throw;
                    }
                }

                if (gatewayResponse != null)
                {
                    break;
                }
                else
                {
                    if (bootstrapAttempt + 1 < maxBootstrapAttempts)
                    {
                        _logger.LogTrace("Bootstrap attempt {BootstrapAttempt} unable to connect to any gateways. Retrying all gateways.", bootstrapAttempt + 1);
                        // Delays between sweeps only when another sweep remains.
                        await Task.Delay(_connectionConfig.BootstrapRetryDelay).ConfigureAwait(false);
                    }
                }
            }

            if (gatewayResponse == null)
            {
                _logger.LogError("Unable to connect to any bootstrap gateways specified in connection string.");
                throw new AldatorServiceUnavailableException(new AggregateException(bootstrapExceptions));
            }
        }
        /// <summary>
        /// Retries the local service until it returns a complete gateway list. The loop stops when
        /// the attempt count reaches 20 or when less than one second of the connect budget would
        /// remain.
        /// </summary>
        private async Task RefreshGatewaysFromLocalhostAsync()
        {
            // Get the gateway info from locally running customer service.  Construct a
            // temporary gateway client instance.
            Gateway localBootstrapGateway = null;
            IPAddress localBootstrapIp = IPAddress.None;
            int attempt = 0;
            // A zero BootstrapConnectTimeout means no time limit. Example: with 5000 ms, a failure
            // at 4.2 s gives now + 1 s ≥ deadline, so the loop throws instead of sleeping again.
            DateTime connectDeadline = _connectionConfig.BootstrapConnectTimeout == 0
                ? DateTime.MaxValue
                : DateTime.UtcNow.AddMilliseconds(_connectionConfig.BootstrapConnectTimeout);

            // StateServer can start up after the client
            // It can also be slow - startup was observed to take up to 5 seconds.
            do
            {
                try
                {
                    attempt++;

                    // Builds the temporary local gateway and asks it for the host ID; this call
                    // can itself fail with a connectivity exception and be retried.
                    var tupleResult = await ConnectToLocalBootstrapGatewayAsync().ConfigureAwait(false);
                    localBootstrapIp = tupleResult.Item1;
                    localBootstrapGateway = tupleResult.Item2;
                    // Recorded before the list is fetched, so FindLocalGatewayAsync can later
                    // match this value against the gateway map.
                    _localHostIp = localBootstrapIp;

                    using (var localConn = await localBootstrapGateway.GetConnectionAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        var gwDicResponse = await RetrieveGatewaysAsync(localConn).ConfigureAwait(false);
                        UpdateGateways(gwDicResponse);
                        _logger.LogInformation("Successfully connected to local AldaTor service.");
                        // Breaking out still runs the finally block, so the temporary gateway is
                        // shut down on success as well as on failure.
                        break;
                    }
                }
                catch (NotReadyException)
                {
                    // The local service is reachable but its region map is not yet populated (still
                    // joining or load-balancing). Retry quietly without the expensive exception stack
                    // trace capture, and give up once the bootstrap connect timeout
                    // has elapsed since starting the loop. Each iteration costs ~1s of sleep, so require
                    // at least that much budget remains before taking another attempt.
                    _logger.LogDebug("Local service has incomplete region map and may still be joining or load balancing. (Attempt {ConnectAttempt} of {MaxConnectAttempts})", attempt, _maxLocalRetrieveGatewayAttempts);
                    // Not-ready and connectivity failures share one budget: the same attempt
                    // counter and deadline decide whether to wait one more second or give up.
                    if (attempt >= _maxLocalRetrieveGatewayAttempts || DateTime.UtcNow.AddMilliseconds(1000) >= connectDeadline)
                    {
                        throw new AldatorServiceUnavailableException("Region info unavailable.");
                    }
                    await Task.Delay(1000).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Only transport-level failures are retried; anything else is logged and
                    // rethrown on the first occurrence.
                    if (MessagingHelper.IsConnectivityException(ex))
                    {
                        _logger.LogWarning("Cannot connect to the local AldaTor service. (Attempt {ConnectAttempt} of {MaxConnectAttempts})", attempt, _maxLocalRetrieveGatewayAttempts);

                        // Cannot connect to local host.
                        if (attempt >= _maxLocalRetrieveGatewayAttempts || DateTime.UtcNow.AddMilliseconds(1000) >= connectDeadline)
                        {
                            // Max retries to connect to the gateway
                            // wrap it in AldatorServiceUnavailableException
                            throw new AldatorServiceUnavailableException(StringResources.ERR_LocalServiceUnavailable, ex);
                        }
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                    else
                    {
                        _logger.LogError(ex, "Error connecting to local AldaTor service.");
                        throw;
                    }
                }
                finally
                {
                    // Runs on every pass, so each attempt's temporary gateway is released before
                    // the next one is built.
                    localBootstrapGateway?.Shutdown();
                }
            } while (true);
        }

        /// <summary>
        /// Blocking form of the local-service retry loop, with the same 20-attempt cap, one-second
        /// sleeps and deadline check.
        /// </summary>
        private void RefreshGatewaysFromLocalhost()
        {
            // Get the gateway info from locally running customer service.  Construct a
            // temporary gateway client instance.
            Gateway localBootstrapGateway = null;
            IPAddress localBootstrapIp = IPAddress.None;

            // This attempt loop is limited by just the number of times it runs at this time, it will run much less with active
            // attempts. But this is to catch something major in client to server connection area otherwise it will keep retrying
            // to connect to local service forever.
            int attempt = 0;
            // The deadline is computed once, before the first attempt, so time spent inside
            // attempts counts against the budget.
            DateTime connectDeadline = _connectionConfig.BootstrapConnectTimeout == 0
                ? DateTime.MaxValue
                : DateTime.UtcNow.AddMilliseconds(_connectionConfig.BootstrapConnectTimeout);

            // StateServer can start up after the client
            // It can also be slow - startup was observed to take up to 5 seconds.
            do
            {
                try
                {
                    attempt++;

                    // Returns the host ID and the temporary gateway, which the finally block below
                    // shuts down.
                    var tupleResult = ConnectToLocalBootstrapGateway();
                    localBootstrapIp = tupleResult.Item1;
                    localBootstrapGateway = tupleResult.Item2;
                    _localHostIp = localBootstrapIp;

#pragma warning disable CA2007	// Don't await DisposeAsync
                    using (var localConn = localBootstrapGateway.GetConnection())
                    {
                        var gwDicResponse = RetrieveGateways(localConn);
                        UpdateGateways(gwDicResponse);
                        _logger.LogInformation("Successfully connected to local AldaTor service.");
                        break;
                    }
#pragma warning restore CA2007

                }
                catch (NotReadyException)
                {
                    // The local service is reachable but its region map is not yet populated (still
                    // joining or load-balancing). Retry quietly without the expensive exception stack
                    // trace capture, and give up once the bootstrap connect timeout
                    // has elapsed since starting the loop. Each iteration costs ~1s of sleep, so require
                    // at least that much budget remains before taking another attempt.
                    _logger.LogDebug("Local service has incomplete region map and may still be joining or load balancing. (Attempt {ConnectAttempt} of {MaxConnectAttempts})", attempt, _maxLocalRetrieveGatewayAttempts);
                    // Example: on attempt 20 the count check throws at once, even if the deadline
                    // is still far off.
                    if (attempt >= _maxLocalRetrieveGatewayAttempts || DateTime.UtcNow.AddMilliseconds(1000) >= connectDeadline)
                    {
                        throw new AldatorServiceUnavailableException("Region info unavailable.");
                    }
                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    if (MessagingHelper.IsConnectivityException(ex))
                    {
                        _logger.LogWarning("Cannot connect to the local AldaTor service. (Attempt {ConnectAttempt} of {MaxConnectAttempts})", attempt, _maxLocalRetrieveGatewayAttempts);

                        // Cannot connect to local host.
                        if (attempt >= _maxLocalRetrieveGatewayAttempts || DateTime.UtcNow.AddMilliseconds(1000) >= connectDeadline)
                        {
                            // Max retries to connect to the gateway
                            // wrap it in AldatorServiceUnavailableException
                            throw new AldatorServiceUnavailableException(StringResources.ERR_LocalServiceUnavailable, ex);
                        }
                        // Let's wait
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        _logger.LogError(ex, "Error connecting to local AldaTor service.");
                        throw;
                    }
                }
                finally
                {
                    // The temporary gateway never stays in the map; UpdateGateways builds or
                    // reuses its own gateway objects.
                    localBootstrapGateway?.Shutdown();
                }
            } while (true);
        }

        /// <summary>
        /// Marks the gateway that runs on this host. It first tries a direct address match, then
        /// asks each gateway for its host ID, and throws when nothing matches.
        /// </summary>
        private void FindLocalGateway()
        {
            Gateway gw;
            // A direct hit means the local service reported the same address that the gateway list
            // uses.
            if (_ipToGateway.TryGetValue(_localHostIp, out gw))
            {
                _localGatewayIp = _localHostIp;
                gw.IsLocalServer = true;
            }
            else
            {
                // Localhost probably matched a 127.x.x.x specification.
                foreach (var agw in _ipToGateway.Values)
                {
                    // Asks each gateway for its own host ID so it can be compared with the ID the
                    // local service reported.
                    if (agw.GetHostID(true).Equals(_localHostIp))
                    {
                        _localGatewayIp = agw.IP;
                        agw.IsLocalServer = true;
                        return; // Success!
                    }
                }
                // A local client cannot route local operations without this match, so startup
                // fails here.
                throw new AldatorServiceUnavailableException("The local host was not found in the gateway list retrieved from the AldaTor store.");
            }
        }

        /// <summary>
        /// Async form of FindLocalGateway with the same matching order.
        /// </summary>
        private async Task FindLocalGatewayAsync()
        {
            Gateway gw;
            if (_ipToGateway.TryGetValue(_localHostIp, out gw))
            {
                _localGatewayIp = _localHostIp;
                gw.IsLocalServer = true;
            }
            else
            {
                // Localhost probably matched a 127.x.x.x specification.
                foreach (var agw in _ipToGateway.Values)
                {
                    // Each host ID request is awaited in turn, so gateways are queried one at a
                    // time until a match is found.
                    var hostId = await agw.GetHostIdAsync(true).ConfigureAwait(false);

                    if (hostId.Equals(_localHostIp))
                    {
                        _localGatewayIp = agw.IP;
                        agw.IsLocalServer = true;
                        return; // Success!
                    }
                }
                throw new AldatorServiceUnavailableException("The local host was not found in the gateway list retrieved from the AldaTor store.");
            }
        }

        /// <summary>
        /// If a gateway version mismatch occurs, we retry after obtaining an updated gateway list.
        /// </summary>
        /// <param name="gw"></param>
        /// <param name="latestVersion"></param>
        public async Task CheckGatewayVersionAsync(Gateway gw, uint latestVersion, CancellationToken ct)
        {
            // Compares the version a gateway just reported with the last one recorded for it, and
            // fetches a new gateway list from that same gateway when they differ.
            bool updateGatewayList = false;
            try
            {
                _critSec.Enter();
                // The first report after a refresh only records a baseline. Example: Version null
                // and latest 7 stores 7 without refetching; a later report of 8 triggers a
                // refetch.
                if (gw.Version.HasValue &&
                    (latestVersion != gw.Version.Value))
                {
                    updateGatewayList = true;
                }

                // Stored even when a refresh follows, so a failed refetch does not make every
                // later call refetch again for the same version.
                gw.Version = latestVersion;
            }
            finally
            {
                _critSec.Exit();
            }

            // The network fetch happens outside the lock, so other threads can keep routing while
            // it runs.
            if (updateGatewayList)
            {
                Trace.Log.GatewaysStale(gw.IP.ToString());

                // Only update if we have a newer version
                Dictionary<IPAddress, GatewayMessage> gatewayResponse = null;

                try
                {
                    // The list is requested from the gateway that reported the new version,
                    // because it is known to hold the newer map.
                    using (var conn = await gw.GetConnectionAsync(ct).ConfigureAwait(false))
                    {
                        gatewayResponse = await RetrieveGatewaysAsync(conn).ConfigureAwait(false);
                    }
                    _logger.LogTrace("Retrieved updated gateway list from {Host}.", gw.IP.ToString());
                }
                catch (Exception ex)
                {
                    if (MessagingHelper.IsConnectivityException(ex))
                    {
                        _logger.LogDebug("Unable to connect to host {Host} to retrieve updated gateway list.", gw.IP.ToString());
                        // This gateway is unresponsive as well? we don't care at this point.
                        gw.Failed = true;
                        return;
                    }
                    _logger.LogError(ex, "Error retrieving updated gateway list from {Host}.", gw.IP.ToString());
                    throw;
                }
                try
                {
                    // An incomplete map from the server is ignored, leaving the previous region
                    // table and gateway map in place.
                    UpdateGateways(gatewayResponse);
                }
                catch (NotReadyException)
                {
                }
            }
        }

        /// <summary>
        /// Starts a background loop that runs for as long as the process does; the returned task is
        /// discarded on purpose.
        /// </summary>
        private void StartKeepaliveTimer()
        {
            // Send null messages to all gateways to keep the TCP sessions open through firewalls
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Fixed five-second interval, independent of KeepaliveIdleTime, which is only
                    // passed to each Gateway.
                    await Task.Delay(5000).ConfigureAwait(false);

                    IPAddress[] ipAddrs = null;
                    try
                    {
                        _critSec.Enter();
                        // Copies the keys under the lock, so pinging, which is slow, happens
                        // without holding it.
                        ipAddrs = _ipToGateway.Keys.ToArray();
                    }
                    finally
                    {
                        _critSec.Exit();
                    }

                    foreach (var ipAddr in ipAddrs)
                    {
                        Gateway gw = null;
                        bool found = false;
                        try
                        {
                            _critSec.Enter();
                            // Each address is looked up again because UpdateGateways may have
                            // replaced the map since the snapshot; gateways removed in the
                            // meantime are skipped.
                            found = _ipToGateway.TryGetValue(ipAddr, out gw);
                        }
                        finally
                        {
                            _critSec.Exit();
                        }

                        // Gateways being shut down or marked failed are not pinged.
                        if (found && !gw.ShuttingDown)
                        {
                            if (!gw.Failed)
                            {
                                try
                                {
                                    await gw.PingIdleConnectionsAsync().ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    // A ping failure is only logged, so one bad gateway does not
                                    // stop keepalives to the others or end the loop.
                                    _logger.LogWarning(ex, "Error sending keepalive to gateway {Host}", ipAddr.ToString());
                                }
                            }
                        }
                    }
                }
            });
        }

        // This overload is for non-async operations
        public void CheckGatewayVersion(Gateway gw, uint latestVersion)
        {
            // Blocking form of CheckGatewayVersionAsync with the same baseline-then-compare rule.
            bool updateGatewayList = false;
            try
            {
                _critSec.Enter();
                if (gw.Version.HasValue &&
                    (latestVersion != gw.Version.Value))
                {
                    updateGatewayList = true;
                }

                gw.Version = latestVersion;
            }
            finally
            {
                _critSec.Exit();
            }

            // Only a version change leads to a network fetch.
            if (updateGatewayList)
            {
                Trace.Log.GatewaysStale(gw.IP.ToString());

                // Only update if we have a newer version
                Dictionary<IPAddress, GatewayMessage> gatewayResponse = null;

                try
                {
#pragma warning disable CA2007	// Don't await DisposeAsync
                    using (var conn = gw.GetConnection())
#pragma warning restore CA2007                    
                    {
                        gatewayResponse = RetrieveGateways(conn);
                    }
                    _logger.LogTrace("Retrieved updated gateway list from {Host}.", gw.IP.ToString());
                }
                catch (Exception ex)
                {
                    if (MessagingHelper.IsConnectivityException(ex))
                    {
                        _logger.LogDebug("Unable to connect to host {Host} to retrieve updated gateway list.", gw.IP.ToString());
                        // This gateway is unresponsive as well? we don't care at this point.
                        gw.Failed = true;
                        // Connectivity failures mark the gateway failed and stop here; other
                        // errors are logged and rethrown.
                        return;
                    }
                    _logger.LogError(ex, "Error retrieving updated gateway list from {Host}.", gw.IP.ToString());
                    throw;
                }
                try
                {
                    // A NotReadyException leaves the old maps untouched.
                    UpdateGateways(gatewayResponse);
                }
                catch (NotReadyException)
                {

                }
            }
        }

        /// <summary>
        /// In some cases we need to force update the gateway list.  For instance if a gateway
        /// list is empty (because of a network error that triggered an eject from the gateway)
        /// then we need to force a retrieval from another gateway.
        /// </summary>
        /// <param name="gw">The gateway to reconnect.</param>
        /// <param name="throwIfIncomplete">For automatic gateway checks we may want to throw.  For manual checks
        /// we just use the partial partition map we got.  The automatic retry also has a long backoff so it 
        /// won't resolve as quickly as the auto-healing for RoutingUnavailableException.</param>
        public void ForceGatewayRetrieval(Gateway gw, bool throwIfIncomplete)
        {
            // Unlike CheckGatewayVersion, this refetch is unconditional, and every fetch error,
            // connectivity included, is logged and rethrown.
            Dictionary<IPAddress, GatewayMessage> gatewayResponse = null;

            try
            {
#pragma warning disable CA2007	// Don't await DisposeAsync
                using (var conn = gw.GetConnection())
#pragma warning restore CA2007                
                {
                    gatewayResponse = RetrieveGateways(conn);
                }
                _logger.LogTrace("Retrieved gateway list from {Host}.", gw.IP.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving updated gateway list from {Host}.", gw.IP.ToString());
                throw;
            }
            try
            {
                UpdateGateways(gatewayResponse);
            }
            catch (NotReadyException)
            {
                // Only the map validation is optional: with throwIfIncomplete false the previous
                // maps stay installed and the call returns normally.
                if(throwIfIncomplete)
                    throw;
            }
        }

        #endregion

        #region miscellaneous-methods

        /// <summary>
        /// Finds the first bootstrap entry flagged IsLocal and builds a gateway for it. Without
        /// such an entry it throws InvalidOperationException.
        /// </summary>
        private async Task<(IPAddress, Gateway)> ConnectToLocalBootstrapGatewayAsync()
        {
            var gwConfig = _connectionConfig.BootstrapGateways.FirstOrDefault(gw => gw.IsLocal);
            if (gwConfig == null)
            {
                throw new InvalidOperationException("couldn't find local bootstrap gateway");
            }

            // An untrusted certificate is allowed rather than AllowUntrusted's setting, and the
            // certificate common name is empty.
            var gw = new Gateway(gwConfig,
                _connectionConfig.MaxPoolSize,
                _connectionConfig.UseSecure,
                allowUntrusted: true, /* assume we're running this on the state server*/
                string.Empty,
                _connectionConfig.KeepaliveIdleTime,
                _connectionConfig.LocalIP,
                _logger);

            // The gateway is returned alongside its host ID, so the caller can use and then shut
            // it down.
            IPAddress ipAddress;
            try
            {
                ipAddress = await gw.GetHostIdAsync(true).ConfigureAwait(false);
            }
            catch
            {
                gw.Shutdown();
                throw;
            }

            return (ipAddress, gw);
        }
        /// <summary>
        /// Blocking form of ConnectToLocalBootstrapGatewayAsync.
        /// </summary>
        private (IPAddress, Gateway) ConnectToLocalBootstrapGateway()
        {
            var gwConfig = _connectionConfig.BootstrapGateways.FirstOrDefault(gw => gw.IsLocal);
            if (gwConfig == null)
            {
                throw new InvalidOperationException("couldn't find local bootstrap gateway");
            }

            var gw = new Gateway(gwConfig, 
                _connectionConfig.MaxPoolSize, 
                _connectionConfig.UseSecure, 
                allowUntrusted: true, /* assume we're running this on the state server*/
                string.Empty,
                _connectionConfig.KeepaliveIdleTime,
                _connectionConfig.LocalIP,
                _logger);
            // GetHostID runs before the tuple is built, so on a failure the gateway is shut down
            // here, because the caller never receives it.
            try
            {
                return (gw.GetHostID(true), gw);
            }
            catch
            {
                gw.Shutdown();
                throw;
            }
        }

        /// <summary>
        /// updateGateways performs a bulk update.
        /// </summary>
        /// <param name="nativeGateways">Map translated from the data returned from the server</param>
        private void UpdateGateways(Dictionary<IPAddress, GatewayMessage> nativeGateways)
        {
            // Builds a complete new region table and IP map from the server's list, installs them
            // only when every region has an owner, then shuts down gateways no longer listed.
            // Throws NotReadyException otherwise.
            Gateway[] newRegionToGateway = new Gateway[RegionMapper.RegionCount];
            RouletteDictionary<IPAddress, Gateway> newIPToGateway = new RouletteDictionary<IPAddress, Gateway>(new IPAddressEqualityComparer());

            // Copy data from native gateway descriptor to the new map.  Existing gateways are
            // reused so that their active connections are preserved.
            try
            {
                // The whole rebuild and swap happens under the lock, so readers never see a table
                // from one refresh and a map from another.
                _critSec.Enter();

                // Create new gateways (or update existing ones) from the hash
                // table built by the server.  If a gateway already exists we still
                // need to make sure it's current info is updated.
                foreach (var kIpAndGatewayResponse in nativeGateways)
                {
                    // Just update part map; preserve socks/sockets.
                    Gateway gateway;
                    // Gateways already known by address are reused and get the new region data, so
                    // their pooled connections survive the refresh.
                    if (_ipToGateway.TryGetValue(kIpAndGatewayResponse.Key, out gateway))
                    {
                        gateway.SetPartMap(kIpAndGatewayResponse.Value.MastMap);
                        newIPToGateway.Add(kIpAndGatewayResponse.Key, gateway);
                    }
                    else
                    {
                        // Unknown addresses get a new gateway built from the server's descriptor;
                        // the certificate name is looked up by address.
                        newIPToGateway.Add(kIpAndGatewayResponse.Key, new Gateway(kIpAndGatewayResponse.Value,
                            _connectionConfig.MaxPoolSize,
                            _connectionConfig.UseSecure,
                            _connectionConfig.AllowUntrusted,
                            GetCertCommonName(kIpAndGatewayResponse.Key),
                            _connectionConfig.KeepaliveIdleTime,
                            _connectionConfig.LocalIP,
                            _logger));
                    }
                }

                // The map contains properties replicated by each gateway.
                // Build the consistent table mapping partitions to gateways.
                foreach (var gw in newIPToGateway.Values)
                {
                    // Each gateway claims the regions its map marks. When two claim the same
                    // region, the one enumerated later wins.
                    for (int region = 0; region < RegionMapper.RegionCount; ++region)
                    {
                        if (gw.HasRegion(region))
                            newRegionToGateway[region] = gw;
                    }
                }

                // Any region with no owner means the server's map is incomplete. Throwing here,
                // before the swap, keeps the previous tables in force.
                if (newRegionToGateway.Contains(null))
                {
                    // If the server returns an incomplete partition map,
                    // the store is not ready yet.
                    throw new NotReadyException(
                        "retrieve gateways",
                        "Gateway map returned from server is missing partitions.");
                }

                // Swap old maps for new maps.
                _regionToGateway = newRegionToGateway;

                // Clean out old gateway list
                foreach (var ip in _ipToGateway.Keys.ToArray())
                {
                    // Gateways absent from the new list are shut down before the map is replaced,
                    // which ends their connections.
                    if (nativeGateways.ContainsKey(ip) == false)
                    {
                        // Expunge gateways that are no longer present.
                        _ipToGateway[ip].Shutdown();
                    }
                }
                // The old map is replaced as a whole, which drops entries for the gateways just
                // shut down.
                _ipToGateway = newIPToGateway;

                // Refresh the failed status of the gateways now that the
                // newIPToGateway table is installed in the _ipToGateway
                // variable.
                foreach (var gw in _ipToGateway.Values)
                {
                    // Clearing Version makes the next CheckGatewayVersion record a fresh baseline,
                    // and clearing Failed gives every listed gateway a new chance.
                    gw.Version = null;
                    gw.Failed = false;
                }

                // Track the time at which we did this operation
                _lastGatewayRefreshTime = DateTime.UtcNow;
            }
            finally
            {
#pragma warning disable CA2219                
                // Runs on both success and the not-ready throw, so the lock is always released.
                _critSec.Exit();
#pragma warning restore CA2219                
            }
        }

        /// <summary>
        /// Chooses the certificate name to validate against for a gateway known only by address. It
        /// returns "localhost" unless secure and untrusted-disallowed mode is set.
        /// </summary>
        private string GetCertCommonName(IPAddress host)
        {
            var cn = "localhost";

            if (_connectionConfig.UseSecure && !_connectionConfig.AllowUntrusted)
            {
                // Bootstrap entries are looked up by the address text; the code treats a null
                // result as no entry for that host.
                var config = _connectionConfig.BootstrapGateways[host.ToString()];
                if (config != null && !string.IsNullOrWhiteSpace(config.CertificateCommonName))
                {
                    // Per-gateway names take priority; the connection-wide name is the fallback,
                    // and "localhost" is used when neither is set.
                    cn = config.CertificateCommonName;
                }
                else if (!string.IsNullOrWhiteSpace(_connectionConfig.CertificateCommonName))
                {
                    cn = _connectionConfig.CertificateCommonName;
                }
            }
            return cn;
        }

        /// <summary>
        /// Same precedence as the address overload, but takes the gateway configuration directly,
        /// so no lookup is needed.
        /// </summary>
        private string GetCertCommonName(GatewayConfig gwConfig)
        {
            var cn = "localhost";
            if (_connectionConfig.UseSecure && !_connectionConfig.AllowUntrusted)
            {
                if (!string.IsNullOrWhiteSpace(gwConfig.CertificateCommonName))
                {
                    cn = gwConfig.CertificateCommonName;
                }
                else if (!string.IsNullOrWhiteSpace(_connectionConfig.CertificateCommonName))
                {
                    cn = _connectionConfig.CertificateCommonName;
                }
            }
            return cn;
        }

        /// <summary>
        /// Convert response buffer from server to .NET data structure.
        /// </summary>
        public async Task<Dictionary<IPAddress, GatewayMessage>> RetrieveGatewaysAsync(Gateway.Connection conn)
        {
            // Fetch the gateway info from the given gateway.
            var stream = await conn.GetStreamAsync().ConfigureAwait(false);

            // Writes the gateway-list request with the private-gateway and local-client flags,
            // which decide what the server includes in the list.
            await ReadGatewayRequest.WriteToStreamAsync(stream, _usePrivateGateways, IsLocalClient, CancellationToken.None).ConfigureAwait(false);
#pragma warning disable CA1806 // Result should not be discarded
            // Reads the reply from the same stream into a map from gateway address to descriptor.
            return await ReadGatewayResponse.ReadResponseAsync(stream).ConfigureAwait(false);
#pragma warning restore CA1806 // Result should not be discarded
        }

        /// <summary>
        /// Blocking twin of RetrieveGatewaysAsync; it uses the connection's default stream
        /// settings.
        /// </summary>
        public Dictionary<IPAddress, GatewayMessage> RetrieveGateways(Gateway.Connection conn)
        {
            // Fetch the gateway info from the given gateway.
            var stream = conn.GetStream();

            ReadGatewayRequest.WriteToStream(stream, _usePrivateGateways, IsLocalClient);
#pragma warning disable CA1806 // Result should not be discarded
            return ReadGatewayResponse.ReadResponse(stream);
#pragma warning restore CA1806 // Result should not be discarded
        }

        #endregion

        #region gateway-access-methods

        /// <summary>
        /// GetGatewayFor determines which gateway to use for the given key.
        /// </summary>
        /// <param name="key">The PartitionKey to which we want to map to a gateway.</param>
        /// <returns>Returns the Gateway appropriate for this key.</returns>
        public Gateway GetGatewayFor(ref ObjectKey key)
        {
            // Maps the key to a region index, optionally ignoring its app ID. The index selects an
            // entry of the 1024-entry region table.
            int region = (int)RegionMapper.GetRegion(ref key, _connectionConfig.IgnoreKeyAppId);
            Gateway gw = null;

            try
            {
                _critSec.Enter();
                gw = _regionToGateway[region];
                // A failed owner is not replaced in the table; only this call is redirected, to
                // some live gateway.
                if (gw.Failed)
                {
                    // The sign of a non-NULL value is whether or not the dictionary contains a live gateway
                    // if it is NULL, we were unable to find a live gateway for this partition
                    try
                    {
                        // GetRandomValue throws InvalidOperationException when no gateway
                        // satisfies the predicate, which is how "all failed" is detected.
                        gw = _ipToGateway.GetRandomValue(g => !g.Failed);
                    }
                    catch (InvalidOperationException)
                    {
                        // Runs while the lock is held, so the optional recovery delay also holds
                        // up other threads that route through this instance.
                        LastDitchGatewayReset(_connectionConfig.GatewayRecoveryDelay);

                        // Give up and return a random gateway
                        gw = _ipToGateway.GetRandomValue();
                    }
                }
            }
            finally
            {
                _critSec.Exit();
            }

            // May return a gateway that owns a different region; callers get a gateway that can be
            // reached rather than the owner of the region.
            return gw;
        }

        /// <summary>
        /// GetLocalGateway - fetch the local server's gateway.
        /// </summary>
        /// <returns>The gateway that points to <seealso cref="_localHostIp"/> or null on failure.</returns>
        public Gateway GetLocalGateway()
        {
            // The local gateway address is only set for local clients, so remote clients are
            // rejected here.
            if (_localGatewayIp == IPAddress.None)
            {
                throw new InvalidOperationException("Operation cannot be performed from a remote client.");
            }

            try
            {
                _critSec.Enter();

                // The indexer is used rather than TryGetValue, so the local gateway must still be
                // in the current map.
                var gw = _ipToGateway[_localGatewayIp];
                if (gw.Failed)
                {
                    // A failed local gateway yields null; its Failed flag is not cleared here.
                    return null;
                }

                return gw;
            }
            finally
            {
                _critSec.Exit();
            }
        }

        /// <summary>
        /// Reset the gateway tables to the bootstrap gateways only.
        /// None of the other gateways in the grid are considered safe to recover connectivity.
        /// </summary>
        /// <param name="delayMillis">wait before performing this action or 0 to execute immediately</param>
        private void LastDitchGatewayReset(int delayMillis)
        {
            // Optional hold-down before resetting, configured by GatewayRecoveryDelay.
            if (delayMillis > 0)
                Thread.Sleep(delayMillis);

            // Version 0 rather than null: any later nonzero version reported by a gateway triggers
            // a full list refresh. For example, a report of 9 differs from 0 and refetches.
            foreach (var gw in _ipToGateway.Values)
            {
                gw.Failed = false;
                gw.Version = 0;
            }

            // Update bootstrap gateways from store each time a hold-down timer expires.
            // This will allow gateways to be removed.
            if (_connectionConfig.BootstrapGatewayProvider != null)
            {
                try
                {
                    // Blocks on the async provider through Task.Run, so the call completes on a
                    // thread-pool thread.
                    var result = Task.Run(() => _connectionConfig.BootstrapGatewayProvider.GetAsync()).GetAwaiter().GetResult();
                    // The configured list is replaced only after the provider call succeeds; on an
                    // exception the previous entries remain.
                    _connectionConfig.BootstrapGateways.Clear();
                    foreach (var gw in result)
                    {
                        var config = new GatewayConfig()
                        {
                            Host = gw.Host,
                            Port = _connectionConfig.UseSecure ? gw.SecureServerPort : gw.ServerPort
                        };
                        _connectionConfig.BootstrapGateways.Add(config);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error refreshing gateway information from store {StoreName}.", _connectionConfig.BootstrapGatewayProvider.AldatorStoreName);
                }
            }

            // Update IPaddresses for hosts that are not already in _ipToGateway
            // We do not want to change administrator-specified bootstrap gateways
            // because otherwise transient address resolution failure could cause 
            // the non-resolving addresses to be completely removed.
            foreach (var gwConfig in _connectionConfig.BootstrapGateways)
            {
                // Local entries are skipped; they describe the local service rather than a grid
                // gateway.
                if (!gwConfig.IsLocal)
                {
                    // Only literal IP hosts are added; hostnames are skipped here, so no name
                    // resolution happens during the reset.
                    if (IPAddress.TryParse(gwConfig.Host, out IPAddress ip))
                    {
                        if (!_ipToGateway.ContainsKey(ip))
                        {
                            var gw = new Gateway(gwConfig, _connectionConfig.MaxPoolSize, _connectionConfig.UseSecure, _connectionConfig.AllowUntrusted, GetCertCommonName(gwConfig), _connectionConfig.KeepaliveIdleTime, _connectionConfig.LocalIP, _logger);
                            // New entries get the same zero version as the existing ones, so the
                            // next version report refreshes the list.
                            gw.Version = 0;
                            _ipToGateway.Add(ip, gw);
                        }
                    }
                }
            }

            // Update the region to gateway table to eliminate fast failure above,
            // because this operation is using the last-ditch gateway list.
            var keys = _ipToGateway.Values.ToList();
            for (int region = 0; region < _regionToGateway.Length; ++region)
            {
                // Round robin over all known gateways. Example: with three gateways, regions 0, 1,
                // 2 and 3 map to the first, second, third and first again.
                _regionToGateway[region] = keys[region % keys.Count];
            }
        }

        /// <summary>
        /// Identify a random gateway, probably used for
        /// recovery because we don't know which gateway is
        /// actually good.
        /// </summary>
        public Gateway GetRandomGateway()
        {
            // Picks a live gateway at random. When every gateway is failed, it clears all Failed
            // flags and picks any gateway.
            try
            {
                _critSec.Enter();
                try
                {
                    // This predicate prefers gateways that aren't failed
                    return _ipToGateway.GetRandomValue(g => !g.Failed);
                }
                catch (InvalidOperationException)
                {
                    // Clearing every flag here makes all gateways eligible again at once for later
                    // calls.
                    foreach (var gw in _ipToGateway.Values)
                    {
                        gw.Failed = false;
                    }

                    // Give up and return a random gateway
                    return _ipToGateway.GetRandomValue();
                }
            }
            finally
            {
                _critSec.Exit();
            }
        }

        /// <summary>
        /// Just get the Gateway for the given IP.
        /// </summary>
        /// <param name="ip">Desired gateway IP, or IPAddress.None if we want the local gateway</param>
        /// <param name="forceReconnect">
        /// Force the gateway to reconnect if it had failed (recovery from partitioned state)
        /// </param>
        /// <returns>The Gateway or NULL if there is no gateway for this host</returns>
        public Gateway GetGateway(IPAddress ip, bool forceReconnect)
        {
            // IPAddress.None is a request for the local gateway, which only local clients have.
            if (ip == IPAddress.None)
            {
                if (IsLocalClient == false)
                {
                    throw new InvalidOperationException("Local gateway requested from a remote client");
                }

                // Use the aggregate local gateway - i.e. through the gateway running inside our
                // state server on the loopback interface.
                ip = _localGatewayIp;
            }

            try
            {
                _critSec.Enter();

                // Unknown addresses return null rather than throwing.
                if (_ipToGateway.TryGetValue(ip, out Gateway foundGw))
                {
                    if (foundGw.Failed)
                    {
                        // Without forceReconnect a failed gateway is reported as null; with it,
                        // the flag is cleared and the gateway is returned.
                        if (forceReconnect)
                        {
                            // If we are forcing reconnection then we are in recovery
                            // mode and add a gateway to the hash more aggressively than
                            // the normal code.
                            foundGw.Failed = false;

                            return foundGw;
                        }
                        else
                        {
                            return null;
                        }
                    }

                    return foundGw;
                }

                return null;
            }
            finally
            {
                _critSec.Exit();
            }
        }

        /// <summary>
        /// Gets the gateway scheduled to handle events.
        /// </summary>
        /// <returns>
        /// Gateway connected to a region partition if connected to state server and optimizeNetworkIO
        /// is not false.  If the partition has failed, its failed status is cleared -- we don't
        /// test it at this point because we're in a retry sequence already.
        /// Returns a random Gateway for all other cases.
        /// </returns>
        public IEnumerable<Gateway> GetEventHandlingGateways()
        {
            // Lazy iterator: none of this runs until the caller enumerates, and the lock is only
            // held between yields, never across one.
            if (IsLocalClient)
            {
                // We only size the event gateway array to contain the local gateway.
                Gateway localGw;

                try
                {
                    _critSec.Enter();

                    // The indexer requires the local gateway to be present in the current map.
                    localGw = _ipToGateway[_localGatewayIp];
                }
                finally
                {
                    _critSec.Exit();
                }

                // The flag is cleared outside the lock; the caller is already retrying, so the
                // gateway is returned regardless of its state.
                if (localGw.Failed)
                {
                    // Cleared because we're returning it, and it needs to be still valid.
                    localGw.Failed = false;
                }

                yield return localGw;
            }
            else
            {
                IPAddress[] ips = null;

                try
                {
                    _critSec.Enter();
                    // A snapshot of the keys lets the iterator continue if UpdateGateways swaps
                    // the map while the caller is working between yields.
                    ips = _ipToGateway.Keys.ToArray();
                }
                finally
                {
                    _critSec.Exit();
                }

                // Shuffle the IP list so that each client listens to a different gateway first.
                Random rng = new Random();
                // Fisher–Yates shuffle: each position n swaps with a random position from n to the
                // end. With three addresses, n runs 0 and 1, and the last element is settled by
                // those swaps.
                for (int n = 0; n < ips.Length - 1; ++n)
                {
                    int pivot = rng.Next(n, ips.Length);
                    var temp = ips[pivot];
                    ips[pivot] = ips[n];
                    ips[n] = temp;
                }

                foreach (var ip in ips)
                {
                    Gateway gw = null;
                    bool foundGw = false;

                    // Each address is looked up again because the map may have been replaced since
                    // the snapshot; addresses no longer present are skipped.
                    try
                    {
                        _critSec.Enter();

                        foundGw = _ipToGateway.TryGetValue(ip, out gw);
                    }
                    finally
                    {
                        _critSec.Exit();
                    }

                    // Gateways being shut down are skipped; all others are returned with their
                    // failed state cleared.
                    if (foundGw && !gw.ShuttingDown)
                    {
                        gw.Failed = false; // Clear the failed state as above - see local gateway comments.

                        yield return gw;
                    }
                }
            }
        }

        /// <summary>
        /// Implements GetActiveGateways external API for client
        /// </summary>
        /// <returns>IPEndPoints for all active gateways with the timestamp of the last gateway refresh</returns>
        public (IReadOnlyList<IPEndPoint> Gateways, DateTime LastGatewayRefreshTime) GetActiveGateways()
        {
            // Returns endpoints for non-failed gateways only, together with the time of the last
            // successful map refresh, both read under one lock.
            try
            {
                _critSec.Enter();

                // Sized for every gateway; failed ones are simply left out.
                var list = new List<IPEndPoint>(_ipToGateway.Count);
                foreach (var pair in _ipToGateway)
                {
                    if (!pair.Value.Failed)
                    {
                        // The port is cast from the gateway's Port value to the int that
                        // IPEndPoint expects.
                        list.Add(new IPEndPoint(pair.Key, (int)pair.Value.Port));
                    }
                }

                // DateTime.MinValue is returned when no refresh has completed yet.
                return (list, _lastGatewayRefreshTime);
            }
            finally
            {
                _critSec.Exit();
            }
        }


        #endregion
    }
}
