/*
 * Turns a semicolon-separated option string into a configured grid connection and keeps one live
 * connection per exact string, or per store name when gateways come from a
 * BootstrapGatewayProvider. Every Connect path follows the same steps while holding one static
 * semaphore: parse the string, fill the bootstrap gateway list, log the settings, and start a
 * GatewayMultiplexer. Only after that does it build the Store and cache the instance. A failed
 * startup therefore leaves nothing cached, and the next call tries again. The Store and
 * multiplexer set during connect back the instance methods, which list caches, read cache details,
 * invoke grid operations and read gateway and partition state.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;
using Aldator.Client.MethodInvocation;
using Aldator.Client.GridDeployment;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Aldator.Client;

/// <summary>
/// Instances come only from ParseConnectionString through the private constructor, and callers
/// share each one. Every setter is private, so outside this class the settings can only be read.
/// </summary>
public class GridConnection
{
    /// <summary>
    /// Caches connections built from a connection string alone, keyed by the exact string with
    /// ordinal comparison. For example, 'hosts=gw1:2721' and 'hosts=gw1:2721;' are different keys,
    /// so they get two separate connections.
    /// </summary>
    private static Dictionary<string, GridConnection> s_gridConnections = new Dictionary<string, GridConnection>(1, StringComparer.Ordinal);

    /// <summary>
    /// Caches connections whose gateways come from a BootstrapGatewayProvider, keyed by the
    /// provider's AldatorStoreName rather than the connection string. A second call for the same
    /// store name returns the first connection even if its connection string differs.
    /// </summary>
    private static Dictionary<string, GridConnection> s_cloudGridConnections = new Dictionary<string, GridConnection>(1, StringComparer.Ordinal);

    /// <summary>
    /// Read by the constructor, so a factory set through SetLoggerFactory affects only connections
    /// created afterwards. Until one is set, log output goes to the null factory.
    /// </summary>
    private static ILoggerFactory s_loggerFactory = NullLoggerFactory.Instance;
    /// <summary>
    /// One gate shared by all four Connect overloads, sync and async. Lookups and insertions into
    /// both caches therefore never overlap, and two threads asking for the same key build only one
    /// connection.
    /// </summary>
    private static SemaphoreSlim s_connGuard = new SemaphoreSlim(1, 1);
    private readonly ILogger _logger;

    // Parsed connection string contents

    /// <summary>
    /// Gets the connection string.
    /// </summary>
    public string ConnectionString { get; }

    internal bool UseSecure { get; private set; }

    internal bool AllowUntrusted { get; private set; } = true;

    internal string CertificateCommonName { get; private set; }

    /// <summary>
    /// Must be 1 to 128 when given in the connection string; it is 16 otherwise.
    /// </summary>
    internal int MaxPoolSize { get; private set; } = 16;

    /// <summary>
    /// Any value of zero or more is accepted from the string; 0 passes the parser.
    /// </summary>
    internal int MaxRequestRetries { get; private set; } = 2;

    /// <summary>
    /// May be 0. When this is above 1 and the client is remote, LogConfiguration logs a notice that
    /// only one event connection will be used.
    /// </summary>
    internal int EventConnectionCount { get; private set; } = 4;

    /// <summary>
    /// Parsed with the invariant culture, so '1.5' means one and a half seconds whatever the
    /// machine's locale.
    /// </summary>
    internal double NotReadyTimeoutSecs { get; private set; } = 2;

    /// <summary>
    /// Filled during parsing from hosts entries or the params files, or after parsing from the
    /// provider. LogConfiguration numbers the entries in the order they were added.
    /// </summary>
    internal Config.GatewayConfigCollection BootstrapGateways { get; private set; }

    internal bool IgnoreKeyAppId { get; private set; }
    /// <summary>
    /// Set from the keepaliveInterval option, which is read as whole seconds: keepaliveInterval=30
    /// gives a 30-second TimeSpan.
    /// </summary>
    internal TimeSpan KeepaliveIdleTime { get; private set; } = ConnectionDefaults.KeepaliveIdleTime;
    /// <summary>
    /// This value and the three after it are stored exactly as the non-negative integers given in
    /// the string; their defaults come from ConnectionDefaults.
    /// </summary>
    internal int BootstrapConnectTimeout { get; private set; } = ConnectionDefaults.BootstrapConnectTimeout;
    internal int GatewayRecoveryDelay { get; private set; } = ConnectionDefaults.GatewayRecoveryDelay;
    internal int MaxBootstrapRetries { get; private set; } = ConnectionDefaults.MaxBootstrapRetries;
    internal int BootstrapRetryDelay { get; private set; } = ConnectionDefaults.BootstrapRetryDelay;
    /// <summary>
    /// Set by the provider overloads of Connect; the string-only overloads leave it unset.
    /// </summary>
    internal BootstrapGatewayProvider BootstrapGatewayProvider { get; private set; }

    /// <summary>
    /// Later options override earlier ones. 'hosts=localhost;gatewayMode=public' ends as Public,
    /// while 'gatewayMode=public;hosts=localhost' ends as Private.
    /// </summary>
    internal GatewayMode GatewayMode { get; private set; } = ConnectionDefaults.GatewayMode;

    /// <summary>
    /// Created and started by Connect before the Store is built, so the Store exists only once
    /// startup has succeeded.
    /// </summary>
    internal GatewayMultiplexer GatewayMultiplexer { get; private set; }

    /// <summary>
    /// Backs every instance operation below. It is assigned last in each Connect path, just before
    /// the connection is cached.
    /// </summary>
    internal Store Store { get; private set; }

    /// <summary>
    ///   Connect to a AldaTor grid using the provided connection string.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <returns>A GridConnection instance.</returns>
    public static GridConnection Connect(string connectionString)
    {
        GridConnection gridConn = null;

        // Blocks the calling thread until the gate is free. The Wait sits before the try, so
        // Release runs only after a successful acquire.
        s_connGuard.Wait();
        try
        {
            // A cache hit returns the existing connection without re-parsing the string or logging
            // the settings again.
            if (!s_gridConnections.TryGetValue(connectionString, out gridConn))
            {
                // Passing true requires at least one gateway from the string or the params files.
                // Parse errors surface as ArgumentException before anything is started.
                gridConn = ParseConnectionString(connectionString, true);
                // Runs before the multiplexer exists and reads IsLocalClient. A gateway list that
                // mixes local and remote entries therefore throws here.
                gridConn.LogConfiguration();
                gridConn.GatewayMultiplexer = new GatewayMultiplexer(gridConn);
                // If startup throws, the Add below is skipped and the finally block releases the
                // gate, so no half-built connection is cached.
                gridConn.GatewayMultiplexer.Startup();
                gridConn.Store = new Store(gridConn, ServiceEvents.OnEventAsync);
                // Added only after the Store is assigned, so cached instances always have a Store.
                s_gridConnections.Add(connectionString, gridConn);
            }
        }
        finally
        {
            s_connGuard.Release();
        }


        return gridConn;
    }

    // Synchronously connect to AldaTor using the supplied connection string and the bootstrap gateway provider.
    public static GridConnection Connect(string connectionString, BootstrapGatewayProvider bootstrapGatewayProvider)
    {
        // Checked before taking the gate, so a null provider fails without waiting on other
        // connects.
        if (bootstrapGatewayProvider == null)
        {
            throw new ArgumentNullException(nameof(bootstrapGatewayProvider));
        }

        GridConnection gridConn = null;

        s_connGuard.Wait();
        // The cache key is the provider's store name. The connection string is parsed only when
        // that key is missing.
        try
        {
            // If connection already exists, return it
            if (!s_cloudGridConnections.TryGetValue(bootstrapGatewayProvider.AldatorStoreName, out gridConn))
            {
                // Passing false makes parsing reject any gateway in the string, including '~',
                // because here gateways must come from the provider.
                gridConn = ParseConnectionString(connectionString, false);
                gridConn.BootstrapGatewayProvider = bootstrapGatewayProvider;
                // Runs the provider's async call on a thread-pool thread and blocks for its
                // result. Its continuations therefore don't need a synchronization context held by
                // this blocked thread. Provider exceptions surface here, inside the try, so the
                // gate is still released.
                var bootstrapGateways = Task.Run(() => bootstrapGatewayProvider.GetAsync()).GetAwaiter().GetResult();

                foreach (var item in bootstrapGateways)
                {
                    Config.GatewayConfig gw = new Config.GatewayConfig();
                    gw.Host = item.Host;
                    // Each provider entry carries two ports, and UseSecure from the connection
                    // string picks between them. With useSecure=true, an entry whose
                    // SecureServerPort is 2721 becomes a gateway on port 2721.
                    gw.Port = gridConn.UseSecure ? item.SecureServerPort : item.ServerPort;
                    gridConn.BootstrapGateways.Add(gw);
                }
                // Runs after the provider's gateways are added. If the provider returned none, the
                // IsLocalClient check inside LogConfiguration throws InvalidOperationException and
                // nothing is cached.
                gridConn.LogConfiguration();
                gridConn.GatewayMultiplexer = new GatewayMultiplexer(gridConn);
                gridConn.GatewayMultiplexer.Startup();
                gridConn.Store = new Store(gridConn, ServiceEvents.OnEventAsync);
                s_cloudGridConnections.Add(bootstrapGatewayProvider.AldatorStoreName, gridConn);
            }
        }
        finally
        {
            s_connGuard.Release();
        }

        return gridConn;

    }

    /// <summary>
    ///   Asynchronously connect to a AldaTor grid using the provided connection string.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <returns>A GridConnection instance.</returns>
    public static async Task<GridConnection> ConnectAsync(string connectionString)
    {
        GridConnection gridConn = null;
        // Awaits the same gate as the synchronous overloads. ConfigureAwait(false) lets the
        // continuation run on the thread pool rather than the caller's context.
        await s_connGuard.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!s_gridConnections.TryGetValue(connectionString, out gridConn))
            {
                gridConn = ParseConnectionString(connectionString, true);
                gridConn.LogConfiguration();
                gridConn.GatewayMultiplexer = new GatewayMultiplexer(gridConn);
                // Awaited while the gate is still held, so other connects wait until this startup
                // finishes or fails.
                await gridConn.GatewayMultiplexer.StartupAsync().ConfigureAwait(false);
                gridConn.Store = new Store(gridConn, ServiceEvents.OnEventAsync);
                s_gridConnections.Add(connectionString, gridConn);
            }
        }
        finally
        {
            s_connGuard.Release();
        }
        return gridConn;
    }

    /// <summary>
    /// Async form of the provider overload. It uses the same store-name cache and rejects gateways
    /// in the string the same way, but awaits the provider's list instead of blocking on it.
    /// </summary>
    public static async Task<GridConnection> ConnectAsync(string connectionString, BootstrapGatewayProvider bootstrapGatewayProvider)
    {
        if (bootstrapGatewayProvider == null)
        {
            // Thrown before the gate is awaited, so a null provider never holds up other connects.
            throw new ArgumentNullException(nameof(bootstrapGatewayProvider));
        }

        GridConnection gridConn = null;

        await s_connGuard.WaitAsync().ConfigureAwait(false);
        try
        {
            // If connection already exists, return it
            if (!s_cloudGridConnections.TryGetValue(bootstrapGatewayProvider.AldatorStoreName, out gridConn))
            {
                gridConn = ParseConnectionString(connectionString, false);
                gridConn.BootstrapGatewayProvider = bootstrapGatewayProvider;
                // Starts the provider call here. The foreach awaits the configured task, so the
                // loop body runs once the list arrives.
                var bootstrapGateways = bootstrapGatewayProvider.GetAsync().ConfigureAwait(false);

                foreach (var item in await bootstrapGateways)
                {
                    Config.GatewayConfig gw = new Config.GatewayConfig();
                    gw.Host = item.Host;
                    gw.Port = gridConn.UseSecure ? item.SecureServerPort : item.ServerPort;
                    gridConn.BootstrapGateways.Add(gw);
                }
                gridConn.LogConfiguration();
                gridConn.GatewayMultiplexer = new GatewayMultiplexer(gridConn);
                await gridConn.GatewayMultiplexer.StartupAsync().ConfigureAwait(false);
                gridConn.Store = new Store(gridConn, ServiceEvents.OnEventAsync);
                s_cloudGridConnections.Add(bootstrapGatewayProvider.AldatorStoreName, gridConn);
            }
        }
        finally
        {
            s_connGuard.Release();
        }


        return gridConn;
    }

    /// <summary>
    /// A null argument restores the null factory instead of being stored, so the constructor can
    /// always call CreateLogger.
    /// </summary>
    public static void SetLoggerFactory(ILoggerFactory loggerFactory)
    {
        s_loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    internal static ILoggerFactory LoggerFactory => s_loggerFactory;

    private GridConnection(string connectionString)
    {
        ConnectionString = connectionString;
        // The logger comes from whichever factory is current at construction. Changing the factory
        // later doesn't update this instance.
        _logger = s_loggerFactory.CreateLogger<GridConnection>();
        // Starts empty so the parser and the provider paths can append gateways directly.
        BootstrapGateways = new Config.GatewayConfigCollection();
    }

    /// <summary>
    /// Throws ArgumentException on any malformed or unknown option, and returns an instance that
    /// has not been started. bootstrapGatewaysRequired is true for the string-only overloads and
    /// false when a provider supplies the gateways.
    /// </summary>
    private static GridConnection ParseConnectionString(string connString,
                                                        bool bootstrapGatewaysRequired)
    {
        if (connString is null)
        {
            throw new ArgumentNullException(nameof(connString));
        }

        if (string.IsNullOrWhiteSpace(connString))
        {
            throw new ArgumentException("Connection string cannot be null or whitespace.", nameof(connString));
        }

        // These flags record whether '~' and useSecure appeared, so their conflict can be checked
        // after all clauses regardless of the order they came in.
        bool foundBootstrapFileIndicator = false;
        bool foundUseSecure = false;

        // The string is split on ';' and blank clauses are dropped. Each clause is trimmed and
        // then split on '='. Option names are trimmed again and matched case-insensitively, so
        // 'UseSecure =true' matches usesecure.
        var result = new GridConnection(connString);

        // Split into non-empty name-value clauses
        foreach (var clause in connString.Split(';').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim().Split('=')))
        {
            // Handle empty clause without error
            if (clause.Length == 0)
            {
                continue;
            }

            // A clause with no '=' yields one part, and one with two or more '=' yields three or
            // more parts; both cases throw.
            if (clause.Length != 2)
            {
                throw new ArgumentException("Invalid connection string. Expecting an '=' in each configuration option.",
                                            nameof(connString));
            }

            // Each recognized option overwrites what an earlier clause set, so a repeated option
            // keeps its last value. Hosts entries instead append to the gateway list, so two hosts
            // clauses add both sets of gateways.
            switch (clause[0].Trim().ToLower())
            {
                case "hosts":
                case "bootstrapgateways":
                    // The '~' value takes the gateways, the TLS setting and the locality from the
                    // installed params files instead of the string.
                    if (clause[1].Trim() == "~")
                    {
                        // Sentinel "~" means read config from params files
                        foundBootstrapFileIndicator = true;
                        var params_gateway_info = Config.InstalledParams.GetGateways();
                        var params_gateways = params_gateway_info.Item1;
                        var params_useSecure = params_gateway_info.Item2;
                        var params_isLocal = params_gateway_info.Item3;
                        foreach (var params_gw in params_gateways)
                        {
                            result.BootstrapGateways.Add(params_gw);
                        }
                        // The params files decide UseSecure here. If a useSecure clause is also
                        // present, the check after the loop throws, whichever clause came first.
                        result.UseSecure = params_useSecure;
                        if (params_isLocal)
                        {
                            result.GatewayMode = GatewayMode.Private;
                        }
                        // Leaves only the switch; the outer loop continues with the next clause.
                        break; // jump out of clause switch
                    }

                    // Clause contains list of 'hosts'
                    var hosts = clause[1].Trim().Split(',');
                    // Each comma-separated entry is either 'host:port' or a bare local host. For
                    // example, 'hosts=gw1:2721,localhost' adds gw1 on port 2721 and localhost on
                    // the port read from the params directory. The localhost entry also sets
                    // GatewayMode to Private.
                    for (int gw = 0; gw < hosts.Length; gw++)
                    {
                        string hostPair = hosts[gw];
                        string[] hostPortPair = hostPair.Split(':');
                        // Handle host:port
                        if (hostPortPair.Length == 2)
                        {
                            ushort hostPort;
                            // Parsing as ushort bounds the port to 0 to 65535, so '70000' or 'abc'
                            // throws.
                            if (!ushort.TryParse(hostPortPair[1], out hostPort))
                            {
                                throw new ArgumentException("Invalid TCP port specified for host " + hostPortPair[0],
                                                            nameof(connString));
                            }
                            result.BootstrapGateways.Add(new Config.GatewayConfig
                            {
                                Host = hostPortPair[0],
                                Port = hostPort
                            });
                            // Only these two spellings mark a gateway as local and switch the mode
                            // to Private. Any other host name leaves GatewayMode as it was.
                            if (String.Equals(hostPortPair[0], "localhost", StringComparison.OrdinalIgnoreCase) ||
                                String.Equals(hostPortPair[0], "127.0.0.1", StringComparison.Ordinal))
                            {
                                result.GatewayMode = GatewayMode.Private;
                            }

                        }
                        // Handle host (w/o port)
                        else if (hostPortPair.Length == 1)
                        {
                            // Only support this bare host format for localhost, which is only for local clients
                            if (String.Equals(hostPortPair[0], "localhost", StringComparison.OrdinalIgnoreCase) ||
                                String.Equals(hostPortPair[0], "127.0.0.1", StringComparison.Ordinal))
                            {
                                // A bare host is accepted only for the two local names above, and
                                // its port comes from the installed params rather than the string.
                                var localServerPort = Config.InstalledParams.GetLocalServerPort(Config.InstalledParams.GetParamsDir());
                                result.BootstrapGateways.Add(new Config.GatewayConfig
                                {
                                    Host = hostPortPair[0],
                                    Port = localServerPort
                                });
                                result.GatewayMode = GatewayMode.Private;
                            }
                            else
                            {
                                // Any bare non-local host, such as 'gw1' without a port, is
                                // rejected.
                                throw new ArgumentException("Invalid host:port pair specified in connection string: '" + hostPair + "'",
                                                            nameof(connString));
                            }
                        }
                        else
                        {
                            // Reached when an entry contains more than one ':'.
                            throw new ArgumentException("Invalid bootstrapGateway list in connection string. Expecting a comma-separated list of 'host:port' pairs.",
                                                        nameof(connString));
                        }
                    }
                    break;

                case "usesecure":
                    bool useSecure;
                    // Accepts only true or false, in any letter case.
                    if (!bool.TryParse(clause[1], out useSecure))
                    {
                        throw new ArgumentException("Invalid useSecure setting. Expecting true or false",
                                                    nameof(connString));
                    }
                    result.UseSecure = useSecure;
                    foundUseSecure = true;
                    break;

                case "maxpoolsize":
                    int maxPoolSize;
                    // Values outside 1 to 128, such as 0 or 200, are rejected.
                    if (!int.TryParse(clause[1], out maxPoolSize) || maxPoolSize < 1 || maxPoolSize > 128)
                    {
                        throw new ArgumentException("Invalid maxPoolSize setting. Expecting positive integer between 1 and 128 (inclusive).",
                                                    nameof(connString));
                    }
                    result.MaxPoolSize = maxPoolSize;
                    break;

                case "maxrequestretries":
                    int maxRequestRetries;
                    if (!int.TryParse(clause[1], out maxRequestRetries) || maxRequestRetries < 0)
                    {
                        throw new ArgumentException("Invalid maxRequestRetries setting. Expecting non-negative integer",
                                                    nameof(connString));
                    }
                    result.MaxRequestRetries = maxRequestRetries;
                    break;

                case "eventconnectioncount":
                    int eventsConns;
                    if (!int.TryParse(clause[1], out eventsConns) || eventsConns < 0)
                    {
                        throw new ArgumentException("Invalid eventConnectionCount setting. Expecting positive integer or 0.",
                                                    nameof(connString));
                    }
                    result.EventConnectionCount = eventsConns;
                    break;

                case "certcommonname":
                    // Kept exactly as written after the '=', with no trimming or validation.
                    result.CertificateCommonName = clause[1];
                    break;

                case "ignorekeyappid":
                    bool ignoreKeyAppId;
                    if (!bool.TryParse(clause[1], out ignoreKeyAppId))
                    {
                        throw new ArgumentException("Invalid ignoreKeyAppId setting. Expecting true or false",
                                                    nameof(connString));
                    }
                    result.IgnoreKeyAppId = ignoreKeyAppId;
                    break;

                case "notreadytimeoutsecs":
                    if (!double.TryParse(clause[1], NumberStyles.Number, NumberFormatInfo.InvariantInfo, out var notReadyTimeout))
                    {
                        throw new ArgumentException("Invalid notReadyTimeoutSecs setting. Expecting a floating point number, formatted in the invariant culture.",
                                                    nameof(connString));
                    }
                    result.NotReadyTimeoutSecs = notReadyTimeout;
                    break;

                case "gatewaymode":
                    GatewayMode gatewayMode;
                    // Matched by name regardless of case, so 'PRIVATE' works. It overrides any
                    // Private mode that an earlier hosts clause set.
                    if (!Enum.TryParse<GatewayMode>(clause[1], ignoreCase: true, out gatewayMode))
                    {
                        throw new ArgumentException("Invalid gatewayMode setting. Expecting 'public' or 'private'.",
                                                    nameof(connString));
                    }
                    result.GatewayMode = gatewayMode;
                    break;
                
                case "keepaliveinterval":
                    int keepAliveInterval = 0;
                    if (!int.TryParse(clause[1], out keepAliveInterval) || keepAliveInterval < 0)
                    {
                        throw new ArgumentException("Invalid keepaliveinterval setting. Expecting non-negative integer.",
                                                    nameof(connString));
                    }
                    // The value is whole seconds, and 0 gives a zero TimeSpan.
                    result.KeepaliveIdleTime = TimeSpan.FromSeconds(keepAliveInterval); 
                    break;
                case "bootstrapconnecttimeout":
                    int bootstrapConnTimeout = 0;
                    if (!int.TryParse(clause[1], out bootstrapConnTimeout) || bootstrapConnTimeout < 0)
                    {
                        throw new ArgumentException("Invalid bootstrapConnectTimeout setting. Expecting non-negative integer.",
                                                    nameof(connString));
                    }
                    result.BootstrapConnectTimeout = bootstrapConnTimeout;
                    break;
                case "gatewayrecoverydelay":
                    int gatewayRecDelay = 0;
                    if (!int.TryParse(clause[1], out gatewayRecDelay) || gatewayRecDelay < 0)
                    {
                        throw new ArgumentException("Invalid gatewayRecoveryDelay setting. Expecting non-negative integer.",
                                                    nameof(connString));
                    }
                    result.GatewayRecoveryDelay = gatewayRecDelay;
                    break;
                case "maxbootstrapretries":
                    int maxBootstrapRetries = 0;
                    if (!int.TryParse(clause[1], out maxBootstrapRetries) || maxBootstrapRetries < 0)
                    {
                        throw new ArgumentException("Invalid maxBootstrapRetries setting. Expecting non-negative integer.",
                                                    nameof(connString));
                    }
                    result.MaxBootstrapRetries = maxBootstrapRetries;
                    break;
                case "bootstrapretrydelay":
                    int bootstrapRetryDelay = 0;
                    if (!int.TryParse(clause[1], out bootstrapRetryDelay) || bootstrapRetryDelay < 0)
                    {
                        throw new ArgumentException("Invalid bootstrapRetryDelay setting. Expecting non-negative integer.",
                                                    nameof(connString));
                    }
                    result.BootstrapRetryDelay = bootstrapRetryDelay;
                    break;
                // Any other name throws, so a misspelled option fails the whole connect instead of
                // being ignored.
                default:
                    throw new ArgumentException("Unknown option " + clause[0] + " in connection string.",
                                                nameof(connString));
            }
        }

        // Checked after all clauses, so an empty gateway list read through '~' also fails here.
        if (bootstrapGatewaysRequired && result.BootstrapGateways.Count == 0)
        {
            throw new ArgumentException("No bootstrapGateways found in connection string",
                                        nameof(connString));
        }

        // When a provider is supplied, gateways come from it alone, and any gateway found in the
        // string throws.
        if (result.BootstrapGateways.Count > 0 && !bootstrapGatewaysRequired)
        {
            throw new ArgumentException("bootstrapGateways cannot be specified in a AldaTor connection string when a BootstrapGatewayProvider is supplied to the GridConnection call.");
        }

        if (foundUseSecure && foundBootstrapFileIndicator)
        {
            throw new ArgumentException("Cannot specify useSecure in connection string when using params file ('~') for bootstrapgateways. Client TLS behavior is determined by params files' use_secure_conn value.");
        }
        return result;
    }

    /// <summary>
    /// Decided by each gateway's own IsLocal flag. Instead of answering, it throws when the list is
    /// empty, or when a local gateway appears alongside any other gateway. For example,
    /// 'hosts=localhost,gw1:2721' throws on first use, which happens in LogConfiguration during
    /// connect.
    /// </summary>
    internal bool IsLocalClient
    {
        get
        {
            if (BootstrapGateways == null || BootstrapGateways.Count == 0)
            {
                throw new InvalidOperationException("No AldaTor bootstrap gateways defined in connection string.");
            }

            // If any bootstrap GW is local, assume this is a local client.  Servers shouldn't run as endpoints by design.
            bool isLocal = BootstrapGateways.FirstOrDefault(gw => gw.IsLocal) != null;
            // NOTE: SDK use in local client application supports only a single intial gateway at startup.
            //       There should never be mixed local and remote gateways at startup
            if (isLocal && BootstrapGateways.Count > 1)
            {
                throw new InvalidOperationException("The connection string has both remote and local bootstrap gateways. If running as a local client, only use a single bootstrap gateway of 127.0.0.1 (or localhost).");
            }
            return isLocal;
        }
    }

    /// <summary>
    /// Called once per new connection, after the gateways are known and before the multiplexer
    /// starts. Event IDs 2001 to 2009 identify each logged setting.
    /// </summary>
    private void LogConfiguration()
    {
        _logger.LogInformation(2001, "Use secure connection: {UseSecure}", UseSecure);
        _logger.LogInformation(2002, "Max conn pool size: {MaxPoolSize}", MaxPoolSize);
        _logger.LogInformation(2003, "Max request retries: {MaxRequestRetries}", MaxRequestRetries);
        _logger.LogInformation(2004, "Event handling connections: {EventConnCount}", EventConnectionCount);

        // This throws for an empty or mixed gateway list, which makes the connect fail before
        // startup.
        if (!IsLocalClient)
        {
            // Logs a notice for a remote client with eventConnectionCount above 1. The setting
            // itself is not changed here.
            if (EventConnectionCount > 1)
            {
                _logger.LogInformation(2005, "Only one event handling connection will be used because this is a remote client application.");
            }
        }
        // Gateways are numbered from 1 in list order.
        int i = 1;
        foreach (Config.GatewayConfig hp in BootstrapGateways)
        {
            _logger.LogInformation(2006, "Bootstrap gateway {GatewayCounter}: {Host}:{Port}", i, hp.Host, hp.Port);
            i++;
        }
        _logger.LogInformation(2008, "IgnoreKeyAppId: {IgnoreKeyAppId}", IgnoreKeyAppId);
        _logger.LogInformation(2007, "Not ready timeout: {NotReadyTimeoutSecs} seconds", NotReadyTimeoutSecs);
        _logger.LogInformation(2009, "Gateway mode: {GatewayMode}", GatewayMode);
    }

    /// <summary>
    /// Returns the multiplexer's gateway endpoints together with the time that list expires.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public (IReadOnlyList<IPEndPoint> gateways, DateTime expiringAt) GetActiveGateways()
    {
        byte[] dmemAddr = new byte[32];
        dmemAddr[0] = 42; // indicates management object

        ObjectKey mgmtObjKey = new ObjectKey(0, dmemAddr);
        // The metadata result is discarded. The only effect here is that this blocking,
        // non-cancellable request to the grid finishes before the gateway list is read.
        Store.GetMetadata(mgmtObjKey, CancellationToken.None);

        return GatewayMultiplexer.GetActiveGateways();
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public BitArray GetLocalPartitionMap()
    {
        byte[] dmemAddr = new byte[32];
        dmemAddr[0] = 42; // indicates management object

        ObjectKey mgmtObjKey = new ObjectKey(0, dmemAddr);
        // Makes the same discarded metadata request as GetActiveGateways before the partition map
        // is read.
        Store.GetMetadata(mgmtObjKey, CancellationToken.None);

        // Reads the partition map of the gateway the multiplexer returns for IPAddress.None with
        // assignNew set.
        return GatewayMultiplexer.GetGateway(IPAddress.None, assignNew: true).PartitionMap;
    }
    public Task<IReadOnlyList<string>> GetCacheNamesAsync(CancellationToken cancellationToken = default)
    {
        // GetAppNamesAsync is thread-safe and is not a proxy to the server, so this method
        // does not need internal state locking

        return Store.GetAppNamesAsync(cancellationToken);
    }

    /// <summary>
    /// A per-connection gate shared by GetCacheInfo and GetCacheInfoAsync, so each connection has
    /// at most one cache-info request in flight from either method.
    /// </summary>
    private SemaphoreSlim _cacheInfoGuard = new SemaphoreSlim(1, 1);

    public IReadOnlyList<CacheInfo> GetCacheInfo(CancellationToken cancellationToken = default)
    {
        // The Wait sits before the try. If the token is cancelled while waiting,
        // OperationCanceledException is thrown and no Release runs, which keeps the semaphore
        // count correct.
        _cacheInfoGuard.Wait(cancellationToken);
        try
        {
            return Store.GetCacheInfo(cancellationToken);
        }
        finally
        {
            _cacheInfoGuard.Release();
        }
    }

    public async Task<IReadOnlyList<CacheInfo>> GetCacheInfoAsync(CancellationToken cancellationToken = default)
    {
        await _cacheInfoGuard.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Awaited inside the try, so the gate stays held until the Store's request completes
            // or fails.
            return await Store.GetCacheInfoAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _cacheInfoGuard.Release();
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public InvokeResponse InvokeOnce(string invocationGrid, string operationId, byte[] param, TimeSpan invokeTimeout = default)
    {
        // Converts the grid name to its numeric ID and delegates to the overload below.
        var invocationGridId = invocationGrid.ToInvocationGridId();
        return InvokeOnce(invocationGridId, operationId, param, invokeTimeout);
    }

    /// <summary>
    /// Splits operationId into two ordinals for the Store and also encodes the full id together
    /// with the payload. A default invokeTimeout, which is TimeSpan.Zero, is passed through
    /// unchanged.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public InvokeResponse InvokeOnce(UInt32 igID, string operationId, byte[] param, TimeSpan invokeTimeout = default)
    {
        (var operationIdPrimary, var operationIdSecondary) = operationId.ToOperationOrdinals();

        // The scope tags every log entry written inside this block with the InvokeOnce name.
        using (var _ = LoggerScope.Get(_logger, "InvokeOnce", String.Empty, null))
        using (_logger.BeginScope(_))
        {
            Stopwatch timer = null;
            // The Stopwatch starts only when Debug logging is on, so ordinary calls skip the
            // timing.
            var enableTimer = _logger.IsEnabled(LogLevel.Debug);
            if (enableTimer)
            {
                timer = Stopwatch.StartNew();
            }

            // The encoded argument is sent synchronously. The Store returns both the reply and the
            // return data, and both feed the response built next.
            byte[] invokeArg = InvokeOperationArgs.EncodeInvokeParam(operationId, param);

            (var invokeReply, var invokeReturn) = Store.InvokeOnce(igID, invokeArg, invokeTimeout, operationIdPrimary, operationIdSecondary);

            var invokeResp = InvokeResponse.FromInvokeReply(Store, invokeReply, invokeReturn, ServerResult.InvokeCompleted);

            if (enableTimer)
            {
                var elapsedMs = timer.Elapsed.TotalMilliseconds;
                _logger.LogDebug(1052, "InvokeOnce completed in {Duration} ms", elapsedMs);
            }

            // Logged at Information level on every call, unlike the Debug-only timing above.
            _logger.LogInformation(1053, "InvokeOnce to completed with result: {ServerResult}", invokeResp.Result);

            return invokeResp;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public (UInt32 dmemCount, ulong dmemBytes) ReadLocalDigitalTwinStats(string dtModelName)
    {
        (var errorCode, uint dmemCount, ulong dmemBytes) = Store.ReadLocalDigitalTwinStats(dtModelName);
        // Any code other than Success becomes an exception through AldatorException.GetException,
        // tagged with the operation text and the model name. No partial counts are returned.
        if (errorCode != ErrorCode.Success)
        {
            throw AldatorException.GetException("read DT stats", (int)errorCode, dtModelName);
        }
        return (dmemCount, dmemBytes);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public Task<uint> CheckClientCacheSizeAsync()
    {
        // Uses CancellationToken.None, so the caller cannot cancel the check.
        return Store.CheckClientCacheAsync(CancellationToken.None);
    }

    /// <summary>
    /// Read straight from the multiplexer created during connect.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IPAddress LocalHostIp => GatewayMultiplexer.LocalHostIp;

}
