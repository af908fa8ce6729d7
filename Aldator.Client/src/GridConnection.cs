/*
 * Turns a semicolon-separated settings string into a validated GridConnection, starts its gateway
 * multiplexer and store, and caches the result in a static dictionary so later Connect calls with
 * the same key reuse one pooled connection. The plain overloads take gateways from the string
 * itself, or from installed params via '~'. The provider overloads forbid gateways in the string
 * and fill them from a BootstrapGatewayProvider instead. All four Connect variants share one
 * static semaphore: each parses, logs the settings, starts the multiplexer, creates the Store and
 * only then publishes the instance. The instance methods forward grid queries, cache listings,
 * remote invocations and statistics reads to the Store and the multiplexer.
 */
using Aldator.Client.Config;
using Aldator.Client.MethodInvocation;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using Aldator.Client.GridDeployment;
using System.Linq;
using Remotion.Linq.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.CompilerServices;

namespace Aldator.Client
{
    /// <summary>
    /// Represents a logical connection to a AldaTor cache grid. A GridConnection is essentially a logical pool of TCP connections
    /// to the AldaTor gateway processes.
    /// The GridConnection supports only the lower-level AldaTor internal API. Most applications should use the GridClient
    /// class, which is a higher-level interface constructed from <see cref="GridConnection"/> objects.
    /// </summary>
    public class GridConnection
    {
        /// <summary>
        /// Created once in the constructor from whichever factory is current at that moment, so a
        /// later SetLoggerFactory call does not replace the logger of an existing instance.
        /// </summary>
        readonly ILogger _logger;

        /// <summary>
        /// Only ParseConnectionString calls this, so every instance starts with an empty gateway
        /// collection and the property defaults. A Connect method hands an instance out only after
        /// GatewayMultiplexer and Store have been assigned.
        /// </summary>
        private GridConnection(string connectionString)
        {
            ConnectionString = connectionString;
            _logger = s_loggerFactory.CreateLogger<GridConnection>();
            this.BootstrapGateways = new GatewayConfigCollection();
        }

        /// <summary>
        /// Keyed by the exact connection string with ordinal comparison, so 'hosts=a:721' and
        /// 'Hosts=a:721', or the same text with an extra space, produce two separate
        /// GridConnections even though they parse to the same settings. Read and written only while
        /// s_connGuard is held.
        /// </summary>
        static Dictionary<string, GridConnection> s_gridConnections = new Dictionary<string, GridConnection>(capacity: 1, comparer: StringComparer.Ordinal);

        /// <summary>
        /// Use an optional logger factory to collect logs and events from the GridConnection class and its
        /// child objects used to validate AldaTor connection strings. Calls to this API can be made at any time;
        /// only log entries and events subsequent to the call will be recorded/sent to the logger factory.
        /// </summary>
        /// <param name="loggerFactory">
        /// This LoggerFactory, if set, will be used to write log events emitted by GridConnection. If not set,
        /// the NullLoggerFactory is used to discard AldaTor GridConnection logs. Logging is provided
        /// by the Microsoft.Extensions.Logging framework. See documentation for that framework to learn some ways to configure loggers,
        /// log issues or events. If you wish to send entries to a file or direct them to other sinks, use that product's documentation.
        /// </param>
        public static void SetLoggerFactory(ILoggerFactory loggerFactory)
        {
            // A null argument installs NullLoggerFactory, so s_loggerFactory is never null and
            // CreateLogger in the constructor always has a factory to call.
            s_loggerFactory = loggerFactory ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
        }

        // accessible by any assemblies that are friends of this assembly
        internal static ILoggerFactory LoggerFactory => s_loggerFactory;
        
        /// <summary>
        /// Connect to a AldaTor cache grid and return a GridConnection object. The connection string
        /// is expected to utilize the default bootstrap mode configured by Systems Engineering, where the
        /// client will attach to the cache grid using bootstrap-discovery.xml or a ~/file.path.
        /// The method is thread safe and will return a cached grid connection if a connection matching the
        /// connection string was previously created and is still active.
        /// </summary>
        /// <param name="connectionString">
        /// A AldaTor connection string, which contains configuration settings.
        /// For bootstrap-discovery cache stores, bootstrapGateways=~ is the typical connection string setting.
        /// Serialization mode (binary vs C#/JSON) is also a connection string setting.
        /// </param>
        /// <returns>
        /// A GridConnection object that represents a TCP connection pool to the indicated AldaTor cache grid.
        /// </returns>
        public static GridConnection Connect(string connectionString)
        {
            GridConnection gc = null;

            // This one static semaphore is shared by every Connect and ConnectAsync overload and
            // by both caches, so at most one caller parses and starts a connection at a time. A
            // concurrent caller with the same string waits here and then finds the finished
            // instance.
            s_connGuard.Wait();
            try
            {
                if (!s_gridConnections.TryGetValue(connectionString, out gc))
                {
                    // Throws ArgumentException for a bad string. The instance is added to the
                    // cache only at the end, so any exception from parsing, logging or startup
                    // leaves nothing cached and the next call starts over.
                    gc = ParseConnectionString(connectionString, true);

                    // LogConfiguration also reads IsLocalClient, so a string mixing a local and a
                    // remote gateway fails here with InvalidOperationException, before any
                    // connection is opened.
                    gc.LogConfiguration();

                    // The multiplexer receives this instance and reads its settings, so every
                    // property must be final before this point. Startup runs synchronously while
                    // the semaphore is held.
                    gc.GatewayMultiplexer = new GatewayMultiplexer(gc);
                    gc.GatewayMultiplexer.Startup();

                    // Created only after the multiplexer has started, and wired to
                    // ServiceEvents.OnEventAsync.
                    gc.Store = new Store(gc, ServiceEvents.OnEventAsync);

                    s_gridConnections.Add(connectionString, gc);
                }
            }
            finally
            {
                s_connGuard.Release();
            }

            // Either the cached instance or the newly started one; a failed call throws instead of
            // returning null.
            return gc;
        }

        static Dictionary<string, GridConnection> s_cloudGridConnections = new Dictionary<string, GridConnection>(capacity: 1, comparer: StringComparer.Ordinal);

        /// <summary>
        /// Connect to a cloud-based AldaTor cache grid and return a GridConnection object. The connection string
        /// is expected to contain options without 'bootstrapGateways' entries and, instead, the connection string's
        /// bootstrapGateways entry will be supplied via the <paramref name="bootstrapGatewayProvider"/> parameter.
        /// Cloud-based customers of AldaTor Software should use this API with a connection string compatible with
        /// their specific cloud environment.
        /// </summary>
        /// <param name="connectionString">
        /// A AldaTor connection string, which contains various configuration settings.
        /// Serialization mode (binary vs C#/JSON) is also a connection string setting.
        /// </param>
        /// <param name="bootstrapGatewayProvider">
        /// Supplies the bootstrap gateways of the cache store; its store name identifies the cached connection.
        /// </param>
        /// <returns>
        /// A GridConnection object that represents a TCP connection pool to the indicated AldaTor cache grid.
        /// </returns>
        public static GridConnection Connect(string connectionString, BootstrapGatewayProvider bootstrapGatewayProvider)
        {
            // Checked before the semaphore is taken, because the provider's store name is the
            // cache key used below.
            if (bootstrapGatewayProvider == null)
                throw new ArgumentNullException(nameof(bootstrapGatewayProvider));

            GridConnection gc = null;

            s_connGuard.Wait();
            try
            {
                // This cache is keyed only by the provider's AldatorStoreName. A second call with
                // a different connection string but the same store name returns the first instance
                // with its original settings.
                if (!s_cloudGridConnections.TryGetValue(bootstrapGatewayProvider.AldatorStoreName, out gc))
                {
                    // With bootstrapGatewaysRequired false, any gateway produced by the string is
                    // an error. The collection is therefore empty here and holds only the
                    // provider's gateways after the loop.
                    gc = ParseConnectionString(connectionString, false);

                    // Read the bootstrapGateways from the Provider
                    gc.BootstrapGatewayProvider = bootstrapGatewayProvider;
                    // GetAsync runs on a thread-pool thread while the caller blocks on it, and
                    // GetAwaiter().GetResult() rethrows the provider's own exception rather than
                    // an AggregateException. The semaphore stays held during the wait, so other
                    // Connect calls queue behind the provider.
                    IEnumerable<BootstrapGateway> GWs = Task.Run(() =>
                        { return bootstrapGatewayProvider.GetAsync(); }).GetAwaiter().GetResult();
                    // Grab and set the secure or non-secure port
                    foreach (BootstrapGateway gw in GWs)
                    {
                        // Each provider entry offers both ports, and UseSecure, already fixed by
                        // the parse, picks SecureServerPort or ServerPort. Example: with
                        // useSecure=true in the string, an entry with ServerPort 721 and
                        // SecureServerPort 722 becomes Host:722.
                        GatewayConfig gwc = new GatewayConfig
                        {
                            Host = gw.Host,
                            Port = gc.UseSecure ? gw.SecureServerPort : gw.ServerPort
                        };
                        gc.BootstrapGateways.Add(gwc);
                    }

                    // If the provider returned no gateways, the IsLocalClient check inside
                    // LogConfiguration throws InvalidOperationException and the instance is never
                    // cached.
                    gc.LogConfiguration();

                    gc.GatewayMultiplexer = new GatewayMultiplexer(gc);
                    // start gateway connections
                    gc.GatewayMultiplexer.Startup();

                    gc.Store = new Store(gc, ServiceEvents.OnEventAsync);

                    // Stored under the store name, not the connection string. s_gridConnections is
                    // never consulted here, so the same string used with both overload families
                    // yields distinct instances.
                    s_cloudGridConnections.Add(bootstrapGatewayProvider.AldatorStoreName, gc);
                }
            }
            finally
            {
                s_connGuard.Release();
            }

            return gc;
        }

        /// <summary>
        /// Connect to a AldaTor cache grid and return a GridConnection object. The connection string
        /// is expected to utilize the default bootstrap mode configured by Systems Engineering, where the
        /// client will attach to the cache grid using bootstrap-discovery.xml or a ~/file.path.
        /// The method is thread safe and will return a cached grid connection if a connection matching the
        /// connection string was previously created and is still active.
        /// </summary>
        /// <param name="connectionString">
        /// A AldaTor connection string, which contains configuration settings.
        /// For bootstrap-discovery cache stores, "bootstrapGateways=~" is the typical connection string setting.
        /// Serialization mode (binary vs C#/JSON) is also a connection string setting.
        /// </param>
        /// <returns>
        /// A GridConnection object that represents a TCP connection pool to the indicated AldaTor cache grid.
        /// </returns>
        public static async Task<GridConnection> ConnectAsync(string connectionString)
        {
            GridConnection gc = null;

            // Awaits the same semaphore the synchronous overloads block on, so sync and async
            // callers are serialized together. ConfigureAwait(false) keeps the continuation off
            // the caller's synchronization context.
            await s_connGuard.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (!s_gridConnections.TryGetValue(connectionString, out gc))
                {
                    gc = ParseConnectionString(connectionString, true);

                    gc.LogConfiguration();

                    gc.GatewayMultiplexer = new GatewayMultiplexer(gc); 
                    // Awaited while the semaphore is held, so another caller waits until this
                    // startup finishes or fails.
                    await gc.GatewayMultiplexer.StartupAsync().ConfigureAwait(continueOnCapturedContext: false);

                    gc.Store = new Store(gc, ServiceEvents.OnEventAsync);

                    s_gridConnections.Add(connectionString, gc);
                }
            }
            finally
            {
                s_connGuard.Release();
            }

            return gc;
        }

        /// <summary>
        /// Connect to a cloud-based AldaTor cache grid and return a GridConnection object. The connection string
        /// is expected to contain options without 'bootstrapGateways' entries and, instead, the connection string's
        /// bootstrapGateways entry will be supplied via the <paramref name="bootstrapGatewayProvider"/> parameter.
        /// Cloud-based customers of AldaTor Software should use this API with a connection string compatible with
        /// their specific cloud environment.
        /// </summary>
        /// <param name="connectionString">
        /// A AldaTor connection string, which contains various configuration settings.
        /// Serialization mode (binary vs C#/JSON) is also a connection string setting.
        /// </param>
        /// <param name="bootstrapGatewayProvider">
        /// Supplies the bootstrap gateways of the cache store; its store name identifies the cached connection.
        /// </param>
        /// <returns>
        /// A GridConnection object that represents a TCP connection pool to the indicated AldaTor cache grid.
        /// </returns>
        public static async Task<GridConnection> ConnectAsync(string connectionString, BootstrapGatewayProvider bootstrapGatewayProvider)
        {
            if (bootstrapGatewayProvider == null)
                throw new ArgumentNullException(nameof(bootstrapGatewayProvider));

            GridConnection gc = null;

            await s_connGuard.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (!s_cloudGridConnections.TryGetValue(bootstrapGatewayProvider.AldatorStoreName, out gc))
                {
                    // Same rule as the synchronous overload: gateways in the string are rejected,
                    // which leaves the collection for the provider's entries alone.
                    gc = ParseConnectionString(connectionString, false);

                    // Read the bootstrapGateways from the Provider
                    gc.BootstrapGatewayProvider = bootstrapGatewayProvider;
                    // The provider call starts here and is awaited in the foreach header. An
                    // exception from GetAsync surfaces at that await and still passes through the
                    // finally that releases the semaphore.
                    ConfiguredTaskAwaitable<IEnumerable<BootstrapGateway>> task = bootstrapGatewayProvider.GetAsync().ConfigureAwait(continueOnCapturedContext: false);

                    // Grab and set the secure or non-secure port
                    foreach (BootstrapGateway gw in await task)
                    {
                        // Port selection matches the synchronous overload: UseSecure from the
                        // parse chooses SecureServerPort, otherwise ServerPort.
                        GatewayConfig gwc = new GatewayConfig
                        {
                            Host = gw.Host,
                            Port = gc.UseSecure ? gw.SecureServerPort : gw.ServerPort
                        };
                        gc.BootstrapGateways.Add(gwc);
                    }

                    gc.LogConfiguration();

                    gc.GatewayMultiplexer = new GatewayMultiplexer(gc);
                    // start gateway connections
                    await gc.GatewayMultiplexer.StartupAsync().ConfigureAwait(continueOnCapturedContext: false);

                    gc.Store = new Store(gc, ServiceEvents.OnEventAsync);

                    s_cloudGridConnections.Add(bootstrapGatewayProvider.AldatorStoreName, gc);
                }
            }
            finally
            {
                s_connGuard.Release();
            }

            return gc;
        }

        /// <summary>
        /// Read only at run time by the constructor and LoggerFactory, so this NullLoggerFactory
        /// default applies until SetLoggerFactory replaces it.
        /// </summary>
        static ILoggerFactory s_loggerFactory = NullLoggerFactory.Instance; 
        static SemaphoreSlim s_connGuard = new SemaphoreSlim(1, 1); // allow 1 thread max

        /// <summary>
        /// Per instance and shared by GetCacheInfo and GetCacheInfoAsync, so a sync and an async
        /// cache-info query on the same connection never overlap.
        /// </summary>
        private SemaphoreSlim _cacheInfoGuard = new SemaphoreSlim(1, 1); // one thread at a time

        /// <summary>
        /// Assigned once by a Connect method after the multiplexer starts; every instance method
        /// that forwards to Store relies on that assignment.
        /// </summary>
        internal Store Store { get; private set; }

        public string ConnectionString { get; }

        internal bool UseSecure { get; private set; }

        /// <summary>
        /// Starts true, and no connection-string option changes it.
        /// </summary>
        internal bool AllowUntrusted { get;  private set; } = true;

        internal string CertificateCommonName { get; private set; }

        /// <summary>
        /// Default 16; the maxPoolSize option accepts 1 through 128.
        /// </summary>
        internal int MaxPoolSize { get; private set; } = ConnectionDefaults.MaxPoolSize;

        /// <summary>
        /// Default 2; maxRequestRetries accepts any non-negative integer, so 0 is allowed.
        /// </summary>
        internal int MaxRequestRetries { get; private set; } = ConnectionDefaults.MaxRequestRetries;

        /// <summary>
        /// Default 4; eventConnectionCount accepts 0 and up. LogConfiguration notes that only one
        /// is used when the client is not local.
        /// </summary>
        internal int EventConnectionCount { get; private set; } = ConnectionDefaults.EventConnectionCount;

        //NotReadyTimeoutSecs - Skip a potentially not-ready partition after this time. 2.0 seconds is the default.
        internal double NotReadyTimeoutSecs { get; private set; } = ConnectionDefaults.NotReadyTimeoutSecs;

        /// <summary>
        /// Filled by the parse, from explicit hosts or the '~' params, or by the provider loop in
        /// the provider overloads. IsLocalClient and LogConfiguration both require it to be
        /// non-empty.
        /// </summary>
        internal GatewayConfigCollection BootstrapGateways { get; private set; }

        internal bool IgnoreKeyAppId { get; private set; } = false;

        /// <summary>
        /// Set from keepaliveInterval, whose integer value is taken as seconds:
        /// keepaliveInterval=30 gives a 30-second TimeSpan.
        /// </summary>
        internal TimeSpan KeepaliveIdleTime { get; private set; } = ConnectionDefaults.KeepaliveIdleTime;

        internal int BootstrapConnectTimeout { get; private set; } = ConnectionDefaults.BootstrapConnectTimeout;

        internal int GatewayRecoveryDelay { get; private set; } = ConnectionDefaults.GatewayRecoveryDelay;

        internal int MaxBootstrapRetries { get; private set; } = ConnectionDefaults.MaxBootstrapRetries;

        internal int BootstrapRetryDelay { get; private set; } = ConnectionDefaults.BootstrapRetryDelay;

        internal IPAddress LocalIP { get; private set; } = ConnectionDefaults.LocalIP;

        /// <summary>
        /// Starts at the ConnectionDefaults value. A local gateway, the '~' params' local-client
        /// flag or an explicit gatewayMode option can change it, and the last one parsed wins.
        /// </summary>
        internal GatewayMode GatewayMode { get; private set; } = ConnectionDefaults.GatewayMode;

        /// <summary>
        /// Set only by the provider overloads; it stays null for connections built from the
        /// connection string alone.
        /// </summary>
        internal BootstrapGatewayProvider BootstrapGatewayProvider { get; private set; }

        #region Connection String Parsing

        /// <summary>
        /// Builds an unstarted GridConnection from the string: splits on ';', splits each option on
        /// '=', matches the key case-insensitively, validates the value, then applies cross-option
        /// checks. Options apply in order, so a repeated scalar option keeps its last value while
        /// repeated hosts entries append gateways. Example:
        /// 'hosts=srv1:721;maxPoolSize=32;MAXPOOLSIZE=8' yields one gateway srv1:721 and
        /// MaxPoolSize 8.
        /// </summary>
        static GridConnection ParseConnectionString(string connString, bool bootstrapGatewaysRequired)
        {
            // Null gets ArgumentNullException; an empty or whitespace-only string gets
            // ArgumentException at the next check.
            if (connString == null)
            {
                throw new ArgumentNullException(nameof(connString));
            }

            if (string.IsNullOrWhiteSpace(connString))
            {
                throw new ArgumentException("Connection string cannot be null or whitespace.", nameof(connString));
            }

            // Note whether these parameters are specified in the connection string since they override settings in the
            // bootstrap-discovery file.
            bool userSpecifiedHosts = false;
            // Tested only after the loop, so useSecure combined with '~' is rejected whichever
            // order the two options appear in.
            bool userSpecifiedUseSecure = false;

            // Settings accumulate on this instance, which is returned only if every option and the
            // final checks pass.
            var checkedConnString = new GridConnection(connString);

            // Empty and whitespace-only segments are dropped, so a trailing ';' or ';;' is
            // harmless. Each kept segment is trimmed and split on every '='. A value containing
            // '=' therefore produces more than two parts: 'certCommonName=a=b' splits into three
            // and is rejected below.
            var tokenPairs = from str in connString.Split(';')
                             where !string.IsNullOrWhiteSpace(str)
                             select str.Trim().Split('=');

            foreach (var tokenPair in tokenPairs)
            {
                if (tokenPair.Length == 0)
                    continue;

                // A segment without '=', such as 'useSecure', gives one part and fails here. A
                // lone '=' gives two empty parts and fails later as an unknown option.
                if (tokenPair.Length != 2)
                {
                    throw new ArgumentException("Invalid connection string. Expecting an '=' in each configuration option.", "connString");
                }

                // Keys are trimmed and lower-cased before matching, so 'MaxPoolSize', '
                // maxpoolsize ' and 'MAXPOOLSIZE' are the same option. Values are passed on
                // untrimmed except in the hosts case.
                switch (tokenPair[0].Trim().ToLower())
                {
                    // 'hosts' is accepted as a synonym for 'bootstrapGateways'; both lead to the
                    // same parsing.
                    case "hosts":
                    case "bootstrapgateways":
                        // A value of exactly '~' after trimming takes the gateways and the secure
                        // and local-client flags from
                        // InstalledParams.GetGateways instead of from the string.
                        if (tokenPair[1].Trim() == "~")
                        {
                            // Gateways come from installation files
                            userSpecifiedHosts = true;

                            var installedParams = InstalledParams.GetGateways();
                            var gws = installedParams.GatewayConfigs;
                            bool secure = installedParams.IsSecureClientAccess;
                            bool localClient = installedParams.IsLocalAccess;

                            // Gateways from the params are appended after any added by earlier
                            // hosts entries.
                            foreach (var gw in gws)
                            {
                                checkedConnString.BootstrapGateways.Add(gw);
                            }

                            // These overwrite any useSecure or ignoreKeyAppId set earlier. The
                            // useSecure combination is rejected after the loop, while a later
                            // ignoreKeyAppId option overrides this value.
                            checkedConnString.UseSecure = secure;
                            checkedConnString.IgnoreKeyAppId = ConnectionDefaults.IgnoreKeyAppId;

                            // Private is set only when the params mark a local client; otherwise
                            // GatewayMode keeps its current value.
                            if (localClient)
                            {
                                checkedConnString.GatewayMode = GatewayMode.Private;
                            }
                        }
                        else //user supplied bootstrap and port is not ~
                        {
                            // Comma-separated entries, each either 'host:port' or a bare local
                            // host name. Example: 'srv1:721,srv2:721' adds two gateways.
                            var hosts = tokenPair[1].Trim().Split(',');

                            for (int i = 0; i < hosts.Length; i++)
                            {
                                string host = hosts[i];
                                // Splitting on ':' means an IPv6 literal such as '::1' yields
                                // three parts and reaches the list error below.
                                var hostPair = host.Split(':');
                                if (hostPair.Length == 2)
                                {
                                    ushort port;
                                    // The port must fit in an unsigned 16-bit value: '721' parses,
                                    // while '70000', '-1' or 'abc' throw ArgumentException.
                                    if (!ushort.TryParse(hostPair[1], out port))
                                    {
                                        throw new ArgumentException($"Invalid TCP port specified for host {hostPair[0]}", "connString");
                                    }
                                    checkedConnString.BootstrapGateways.Add(
                                        new GatewayConfig { Host = hostPair[0], Port = port });

                                    // given a gateway specified, if it's localhost then our gateway
                                    // mode is private
                                    if (string.Equals(hostPair[0], "localhost", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(hostPair[0], "127.0.0.1", StringComparison.Ordinal))
                                    {
                                        checkedConnString.GatewayMode = GatewayMode.Private;
                                    }
                                }
                                else if (hostPair.Length == 1)
                                {
                                    // A bare host without a port is accepted only for those two
                                    // local names. Its port comes from the local server params in
                                    // the params directory, and the default ignoreKeyAppId
                                    // replaces the current value. Example: 'hosts=localhost' adds
                                    // localhost with the installed gateway client port, while
                                    // 'hosts=srv1' throws.
                                    if (string.Equals(hostPair[0], "localhost", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(hostPair[0], "127.0.0.1", StringComparison.Ordinal))
                                    {
                                        var localPort = InstalledParams.GetLocalServerPort(InstalledParams.GetParamsDir());
                                        // Local connection
             
                                        checkedConnString.BootstrapGateways.Add(
                                            new GatewayConfig { Host = hostPair[0], Port = localPort });
                                        checkedConnString.GatewayMode = GatewayMode.Private;
                                        checkedConnString.IgnoreKeyAppId = ConnectionDefaults.IgnoreKeyAppId;
                                    }
                                    else 
                                    {
                                        throw new ArgumentException("Invalid host:port pair specified in connection string: '" + host + "'", "connString");
                                    }
                                }
                                else
                                {
                                    throw new ArgumentException("Invalid bootstrapGateway list in connection string. Expecting a comma-separated list of 'host:port' pairs.", 
                                        "connString");
                                }
                            }
                        }
                        break;

                    case "usesecure":
                        bool b;
                        // bool.TryParse accepts 'true' or 'false' in any letter case; '1' or 'yes'
                        // throw.
                        if (!bool.TryParse(tokenPair[1], out b))
                        {
                            throw new ArgumentException("Invalid useSecure setting. Expecting true or false", "connString");
                        }
                        checkedConnString.UseSecure = b;
                        userSpecifiedUseSecure = true;
                        break;

                    case "maxpoolsize":
                        {
                            int size;
                            // Inclusive range 1 to 128: '0' and '129' throw, as does a non-integer
                            // such as '16.5'.
                            if (!int.TryParse(tokenPair[1], out size) || size < 1 || size > ConnectionDefaults.ConnectionPoolLimit)
                            {
                                throw new ArgumentException("Invalid maxPoolSize setting. Expecting positive integer between 1 and 128 (inclusive).", "connString");
                            }

                            checkedConnString.MaxPoolSize = size;
                        }
                        break;

                    case "maxrequestretries":
                        {
                            int maxRetries;
                            if (!int.TryParse(tokenPair[1], out maxRetries) || maxRetries < 0)
                            {
                                throw new ArgumentException("Invalid maxRequestRetries setting. Expecting non-negative integer", "connString");
                            }

                            checkedConnString.MaxRequestRetries = maxRetries;
                        }
                        break;

                    case "eventconnectioncount":
                        {
                            int connections;
                            // Zero is accepted here, unlike maxPoolSize.
                            if (!int.TryParse(tokenPair[1], out connections) || connections < 0)
                            {
                                throw new ArgumentException("Invalid eventConnectionCount setting. Expecting positive integer or 0.", "connString");
                            }

                            checkedConnString.EventConnectionCount = connections;
                        }
                        break;

                    case "certcommonname":
                        // Taken verbatim, without trimming or validation.
                        checkedConnString.CertificateCommonName = tokenPair[1];
                        break;

                    case "ignorekeyappid":
                        {
                            bool ignoreKeyAppId;
                            if (!bool.TryParse(tokenPair[1], out ignoreKeyAppId))
                            {
                                throw new ArgumentException("Invalid ignoreKeyAppId setting. Expecting true or false", "connString");
                            }
                            checkedConnString.IgnoreKeyAppId = ignoreKeyAppId;
                        }
                        break;

                    case "notreadytimeoutsecs":
                        double WDtimeout;
                        // Parsed with the invariant culture, so '1.5' means one and a half seconds
                        // on every machine regardless of its regional settings.
                        if (!double.TryParse(tokenPair[1], NumberStyles.Number, NumberFormatInfo.InvariantInfo, out WDtimeout))
                        {
                            throw new ArgumentException("Invalid notReadyTimeoutSecs setting. Expecting a floating point number, formatted in the invariant culture.",
                                "connString");
                        }
                        checkedConnString.NotReadyTimeoutSecs = WDtimeout;
                        break;

                    case "gatewaymode":
                        GatewayMode mode;
                        // Matched by name ignoring case, so 'Private' and 'private' both work.
                        // This explicit setting replaces any mode chosen by earlier hosts entries,
                        // but a later local host entry can set Private again.
                        if (!Enum.TryParse<GatewayMode>(tokenPair[1], ignoreCase: true, out mode))
                        {
                            throw new ArgumentException("Invalid gatewayMode setting. Expecting 'public' or 'private'.", "connString");
                        }
                        checkedConnString.GatewayMode = mode;
                        break;

                    case "keepaliveinterval":
                        {
                            int keepaliveInterval;
                            if (!int.TryParse(tokenPair[1], out keepaliveInterval) || keepaliveInterval < 0)
                            {
                                throw new ArgumentException("Invalid keepaliveinterval setting. Expecting non-negative integer.", "connString");
                            }
                            checkedConnString.KeepaliveIdleTime = TimeSpan.FromSeconds(keepaliveInterval);
                        }
                        break;

                    case "bootstrapconnecttimeout":
                        {
                            int timeout;
                            // This option and the three after it share one rule: any non-negative
                            // integer, 0 included, replaces the ConnectionDefaults value, and
                            // negatives or non-integers throw.
                            if (!int.TryParse(tokenPair[1], out timeout) || timeout < 0)
                            {
                                throw new ArgumentException("Invalid bootstrapConnectTimeout setting. Expecting non-negative integer.", "connString");
                            }
                            checkedConnString.BootstrapConnectTimeout = timeout;
                        }
                        break;

                    case "gatewayrecoverydelay":
                        {
                            int timeout;
                            if (!int.TryParse(tokenPair[1], out timeout) || timeout < 0)
                            {
                                throw new ArgumentException("Invalid gatewayRecoveryDelay setting. Expecting non-negative integer.", "connString");
                            }
                            checkedConnString.GatewayRecoveryDelay = timeout;
                        }
                        break;

                    case "maxbootstrapretries":
                        {
                            int retries;
                            if (!int.TryParse(tokenPair[1], out retries) || retries < 0)
                            {
                                throw new ArgumentException("Invalid maxBootstrapRetries setting. Expecting non-negative integer.", "connString");
                            }
                            checkedConnString.MaxBootstrapRetries = retries;
                        }
                        break;

                    case "bootstrapretrydelay":
                        {
                            int timeout;
                            if (!int.TryParse(tokenPair[1], out timeout) || timeout < 0)
                            {
                                throw new ArgumentException("Invalid bootstrapRetryDelay setting. Expecting non-negative integer.", "connString");
                            }
                            checkedConnString.BootstrapRetryDelay = timeout;
                        }
                        break;

                    case "localip":
                        IPAddress ip;
                        // Any string IPAddress.TryParse accepts is stored as LocalIP.
                        if(!IPAddress.TryParse(tokenPair[1], out ip))
                        {
                            throw new ArgumentException("Invalid localIP setting. Expecting a valid IPv4 address.", "connString");
                        }
                        checkedConnString.LocalIP = ip;
                        break;

                    default:
                        // Every key not listed above, including an empty one, fails the whole
                        // parse rather than being ignored.
                        throw new ArgumentException("Unknown option " + tokenPair[0] + " in connection string.", 
                                    "connString");    
                }
            }

            // Applies to the plain overloads: after the loop at least one gateway must exist,
            // whether from explicit hosts or from the params file.
            if (bootstrapGatewaysRequired && checkedConnString.BootstrapGateways.Count == 0)
            {
                throw new ArgumentException("No bootstrapGateways found in connection string", "connString");
            }

            // Applies to the provider overloads: any gateway added by the string, including those
            // from '~', conflicts with the provider.
            if (checkedConnString.BootstrapGateways.Count > 0 && !bootstrapGatewaysRequired)
            {
                throw new ArgumentException("bootstrapGateways cannot be specified in a AldaTor connection string when a BootstrapGatewayProvider is supplied to the GridConnection call.");
            }

            // Checked after the loop, so 'useSecure=true;bootstrapGateways=~' and the reverse
            // order both throw.
            if (userSpecifiedUseSecure && userSpecifiedHosts)    
            {
                throw new ArgumentException("Cannot specify useSecure in connection string when using params file ('~') for bootstrapgateways. " + 
                    "Client TLS behavior is determined by params files' use_secure_conn value.");
            }
            return checkedConnString;
        }

        /// <summary>
        /// Query if this grid connection is attached to the local host
        /// </summary>
        internal bool IsLocalClient
        {
            get
            {
                // Reached during Connect through LogConfiguration, so a connection with no
                // gateways fails before it starts.
                if(this.BootstrapGateways == null || this.BootstrapGateways.Count == 0)
                {
                    throw new InvalidOperationException("No AldaTor bootstrap gateways defined in connection string.");
                }

                // check if any gateways are local
                bool isLocal = this.BootstrapGateways.FirstOrDefault(gw => gw.IsLocal) != null;
                
                // if one is but more than one is specified, abort with error message
                if(isLocal && this.BootstrapGateways.Count > 1)
                {
                    // Any local gateway combined with a second entry throws, even when both
                    // entries are local. Example: 'localhost:721,srv1:721' gives isLocal true and
                    // Count 2.
                    throw new InvalidOperationException("The connection string has both remote and local bootstrap gateways. " +
                            "If running as a local client, only use a single bootstrap gateway of 127.0.0.1 (or localhost).");
                }

                // True only when the collection holds exactly one gateway and that gateway reports
                // IsLocal.
                return isLocal;
            }
        }

        #endregion Connection String Parsing

        /// <summary>
        /// Writes each effective setting under its own event id, so the log shows the values the
        /// multiplexer will start with.
        /// </summary>
        void LogConfiguration()
        {
            _logger.LogInformation(LoggingEvents.UseSecure, "Use secure connection: {UseSecure}", UseSecure);
            _logger.LogInformation(LoggingEvents.MaxPoolSize, "Max conn pool size: {MaxPoolSize}", MaxPoolSize);
            _logger.LogInformation(LoggingEvents.MaxRequestRetries, "Max request retries: {MaxRequestRetries}", MaxRequestRetries);
            _logger.LogInformation(LoggingEvents.EventConnectionCount, "Event handling connections: {EventConnCount}", EventConnectionCount);
            // Reading IsLocalClient can throw here for an empty or mixed gateway list, which
            // aborts the Connect call that invoked this method.
            if (!IsLocalClient && EventConnectionCount > 1)
            {
                _logger.LogInformation(LoggingEvents.OneEventConnection, "Only one event handling connection will be used because this is a remote client application.");
            }

            // Gateways are numbered from 1, in collection order.
            int counter = 1;
            foreach (var gateway in BootstrapGateways)
            {
                _logger.LogInformation(LoggingEvents.BootstrapGateway, "Bootstrap gateway {GatewayCounter}: {Host}:{Port}", counter, gateway.Host, gateway.Port);
                counter++;
            }

            _logger.LogInformation(LoggingEvents.IgnoreKeyAppId, "IgnoreKeyAppId: {IgnoreKeyAppId}", IgnoreKeyAppId);
            _logger.LogInformation(LoggingEvents.NotReadyTimeout, "Not ready timeout: {NotReadyTimeoutSecs} seconds", NotReadyTimeoutSecs);
            _logger.LogInformation(LoggingEvents.GatewayMode, "Gateway mode: {GatewayMode}", GatewayMode);
            _logger.LogInformation(2010, "Keepalive idle time: {KeepaliveIdleTime}", KeepaliveIdleTime);
            _logger.LogInformation(2011, "Bootstrap connect timeout: {BootstrapConnectTimeout}", BootstrapConnectTimeout);
            _logger.LogInformation(2012, "Gateway recovery delay: {GatewayRecoveryDelay}", GatewayRecoveryDelay);
            _logger.LogInformation(2013, "Max bootstrap retries: {MaxBootstrapRetries}", MaxBootstrapRetries);
            _logger.LogInformation(2014, "Bootstrap retry delay: {BootstrapRetryDelay}", BootstrapRetryDelay);
        }

        /// <summary>Get a list of active gateways connected to this AldaTor store and the time that the list expires.</summary>
        /// <remarks>
        /// This API returns a list of gateways connected to the AldaTor cache that contains the data referenced by 
        /// this <see cref="GridConnection"/>. The grid connection automatically connects to all gateways discovered
        /// in this list. This API is designed for administrators to monitor gateways that the client is connected to.
        /// The returned tuple contains the list (Item1) and its expiration time (Item2).
        /// </remarks>
        /// <returns>A list of active gateways connected to the AldaTor cache store and the expiration time of the list.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public (IReadOnlyList<IPEndPoint>, DateTime) GetActiveGateways()
        {
            // parameters are ignored in this query So we supply dummy values for c# and app ids.
            byte[] dummyCsharpAppId = new byte[ObjectKey.KeyLength];
            dummyCsharpAppId[0] = (byte)ApplicationObjectType.CSharp; // set c# type
            var metadataKey = new ObjectKey(ObjectType.ApplicationObject, dummyCsharpAppId);

            // The metadata result is discarded; this request completes before the multiplexer's
            // gateway list and expiry are read.
            Store.GetMetadata(metadataKey);

            // Returns the multiplexer's tuple unchanged: the endpoint list and the time it
            // expires.
            return this.GatewayMultiplexer.GetActiveGateways();
        }

        /// <summary>Return the local partition map as a bit-array of 2^PartitionIdBits.
        /// An 'on' bit indicates that the local host contains the corresponding partition.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public BitArray GetLocalPartitionMap()
        {
            // Reuses GetPartitionMap, passing IPAddress.None as the gateway address.
            return GetPartitionMap(IPAddress.None);
        }

        /// <summary>Return the partition map of the specific gateway's ip address. If a zero value is supplied, the local gateway's partition
        /// map will be returned. The returned bit-array has 2^PartitionIdBits entries.
        /// An 'on' bit indicates that the gateway hosts the corresponding partition.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public BitArray GetPartitionMap(IPAddress gatewayIp)
        {
            // parameters are ignored in this query So we supply dummy values for c# and app ids.
            byte[] dummyCsharpAppId = new byte[ObjectKey.KeyLength];
            dummyCsharpAppId[0] = (byte)ApplicationObjectType.CSharp; // set c# type
            var metadataKey = new ObjectKey(ObjectType.ApplicationObject, dummyCsharpAppId);

            // As in GetActiveGateways, the result is discarded and the request completes before
            // the gateway lookup.
            Store.GetMetadata(metadataKey);

            // Looks the gateway up in the multiplexer by address; its PartitionMap bit array is
            // returned as is.
            var reply = GatewayMultiplexer.GetGateway(gatewayIp, false);

            return reply.PartitionMap;
        }

        /// <summary>Gets the names of all <c>ObjectCache</c> client caches stored in the AldaTor cache grid.</summary>
        /// <param name="cancellationToken">The token that can be used to cancel the task.</param>
        /// <returns>
        /// A list of the names of all the client caches (<c>ObjectCache</c> instances) created and assigned non-null names on a AldaTor connection instance.
        /// </returns>
        public Task<IReadOnlyList<string>> GetCacheNamesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Forwards directly to the Store without taking _cacheInfoGuard, so name queries may
            // run alongside a cache-info query.
            return Store.GetAppNamesAsync(cancellationToken);
        }

        /// <summary>Gets information on all <c>ObjectCache</c> client caches stored in the AldaTor cache grid.</summary>
        /// <param name="cancellationToken">The token that can be used to cancel the task.</param>
        /// <returns>
        /// A list containing information about each client cache (<c>ObjectCache</c> instance) found in the AldaTor cache grid. 
        /// A <see cref="CacheInfo"/> object provides the name, hash code and object count for the corresponding cache instance.
        /// </returns>
        public IReadOnlyList<CacheInfo> GetCacheInfo(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The wait sits outside the try. If the token cancels it, OperationCanceledException
            // is thrown before a slot is taken, so the finally never releases a slot it did not
            // acquire.
            _cacheInfoGuard.Wait(cancellationToken);
            try
            {
                // Runs while holding the slot, so concurrent GetCacheInfo and GetCacheInfoAsync
                // calls on this connection queue one behind another.
                return Store.GetCacheInfo(cancellationToken);
            }
            finally
            {
                _cacheInfoGuard.Release();
            }
        }

        /// <summary>Gets information on all <c>ObjectCache</c> client caches stored in the AldaTor cache grid.</summary>
        /// <param name="cancellationToken">The token that can be used to cancel the task.</param>
        /// <returns>
        /// A list containing information about each client cache (<c>ObjectCache</c> instance) found in the AldaTor cache grid. 
        /// A <see cref="CacheInfo"/> object provides the name, hash code and object count for the corresponding cache instance.
        /// </returns>
        public async Task<IReadOnlyList<CacheInfo>> GetCacheInfoAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same ordering as GetCacheInfo: a cancelled wait throws before the try. The slot is
            // released only after the Store task has finished, not merely when it has been
            // returned.
            await _cacheInfoGuard.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                return await Store.GetCacheInfoAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                _cacheInfoGuard.Release();
            }
        }

        /// <summary>This API is public but is not intended for customers. It is subject to change without notice.</summary>
        /// <param name="invocationGrid">Pass a UTF16 .NET string to refer to an invocation grid by its name. Pass 0 or a null string to
        /// refer to the default IG. </param>
        /// <param name="operationId">A UTF16 .NET string that references the remote operation.
        /// Pass a null or empty string to reference the default remote method defined in the DeployGrid.xml file.</param>
        /// <param name="param">A byte array to pass as a parameter to the remote method call. Pass a null reference
        /// or empty array if the remote method does not use parameters.
        /// The remote method can return a value encoded in a byte array.</param>
        /// <param name="invokeTimeout">The maximum amount of time to allow the remote method invocation to run.
        /// If the remote method has not finished after the specified interval, the InvokeResponse
        /// object will return a Timeout result code.</param>
        /// <returns>An InvokeResponse object that contains outcome and return value of the remote method call.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvokeResponse InvokeOnce(string invocationGrid, string operationId, byte[] param, TimeSpan invokeTimeout = default(TimeSpan))
        {
            // Converts the grid name to its numeric id and delegates, so both overloads share one
            // invocation path.
            uint igID = invocationGrid.ToInvocationGridId();
            return InvokeOnce(igID, operationId, param, invokeTimeout);
        }

        /// <summary>This API is public but is not intended for customers. It is subject to change without notice.</summary>
        /// <param name="igID">This unsigned value refers to an invocation grid using its ordinal value (invocationGridId in DeployGrid.xml).</param>
        /// <param name="operationId">A UTF16 .NET string that references the remote operation.
        /// Pass a null or empty string to reference the default remote method defined in the DeployGrid.xml file.</param>
        /// <param name="param">A byte array to pass as a parameter to the remote method call. Pass a null reference
        /// or empty array if the remote method does not use parameters.
        /// The remote method can return a value encoded in a byte array.</param>
        /// <param name="invokeTimeout">The maximum amount of time to allow the remote method invocation to run.
        /// If the remote method has not finished after the specified interval, the InvokeResponse
        /// object will return a Timeout result code.</param>
        /// <returns>An InvokeResponse object that contains outcome and return value of the remote method call.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvokeResponse InvokeOnce(uint igID, string operationId, byte[] param, TimeSpan invokeTimeout = default(TimeSpan))
        {
            (ulong methodIDLow, ulong methodIDHigh) = operationId.ToOperationOrdinals();

            // The two scopes are disposed in reverse order when the block exits, including when
            // Store.InvokeOnce throws.
            using (var scope = LoggerScope.Get(_logger, "InvokeOnce", string.Empty))
            using (_logger.BeginScope(scope))
            {
                Stopwatch sw = null;

                // Captured once, so the Stopwatch exists exactly when the later Debug log runs. A
                // log-level change during the call cannot leave sw null at the elapsed-time read.
                bool isLoggerDebugEnabled = _logger.IsEnabled(LogLevel.Debug);
                if (isLoggerDebugEnabled)
                {
                    sw = Stopwatch.StartNew();
                }

                // add prepend bytes to support dispatcher behavior
                var encodedParam = InvokeOperationArgs.EncodeInvokeParam(operationId, param);
                (InvokeReply reply, var invokeResult) = Store.InvokeOnce(igID, encodedParam, invokeTimeout,
                                                                     methodIDLow, methodIDHigh);

                // The operation id travels twice: as the two ordinals passed to Store.InvokeOnce
                // and inside the encoded parameter bytes. The timeout is passed through unchanged,
                // so the default zero TimeSpan reaches the Store as is.
                var response = InvokeResponse.FromInvokeReply(Store, reply, invokeResult,
                                                                    ServerResult.InvokeCompleted);

                if (isLoggerDebugEnabled)
                {
                    // Elapsed covers parameter encoding, the remote call and building the
                    // response.
                    double elapsedMilliseconds = sw.Elapsed.TotalMilliseconds;
                    _logger.LogDebug(LoggingEvents.InvokeOnceTime, "InvokeOnce completed in {Duration} ms", elapsedMilliseconds);
                }

                // Logged at Information level on every call, whatever the debug setting.
                _logger.LogInformation(LoggingEvents.InvokeOnceDone, "InvokeOnce to completed with result: {ServerResult}", response.Result);
                return response;
            }
        }

        /// <summary>Query the DT statistics maintained by the local client instance. Returns # of instances and total client cached bytes.</summary>
        /// <param name="dtModelName">The name of the DT model.</param>
        /// <returns>Returns the number of instances and the cache size in bytes. If the query fails, an exception is thrown.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public (uint count, ulong cacheBytes) ReadLocalDigitalTwinStats(string dtModelName)
        {
            (ErrorCode err, uint count, ulong cacheBytes) = Store.ReadLocalDigitalTwinStats(dtModelName);

            // Any code other than Success becomes an exception labeled with the operation and the
            // model name; the counts are returned only on success.
            if (err != ErrorCode.Success)
            {
                throw AldatorException.GetException("read DT stats", (int)err, dtModelName);
            }
 
            return (count, cacheBytes);
        }

        /// <summary>EDITOR BROWSABLE NEVER: Query the client cache size managed by the local client instance.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Task<uint> CheckClientCacheSizeAsync()
        {
            // Returns the Store's task without awaiting it, so its exceptions surface to whoever
            // awaits the result.
            return Store.CheckClientCacheAsync();
        }

        /// <summary>EDITOR BROWSABLE NEVER:<para />Gets the local host IP address used by the gateway multiplexer.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public IPAddress LocalHostIp => GatewayMultiplexer.LocalHostIp;

        /// <summary>
        /// Set by a Connect method before Startup and before Store is created; LocalHostIp,
        /// GetActiveGateways and GetPartitionMap all read it.
        /// </summary>
        internal GatewayMultiplexer GatewayMultiplexer { get; private set; }
    }
}
