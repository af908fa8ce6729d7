/*
 * Pools TCP connections to one gateway host and hands them out to callers, optionally wrapped in
 * TLS. A semaphore sized to the pool limit caps how many ordinary connections are on loan at once,
 * and a stack guarded by a monitor holds the idle ones. A caller takes a connection from
 * GetConnection or GetConnectionAsync, and disposing it calls ReleaseConnection, which pools,
 * parks or closes it. A single event connection is kept apart from the pool and takes no semaphore
 * permit. Marking the gateway failed or shutting it down closes the idle connections, and
 * connections returned afterwards are closed instead of pooled.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Client.Net.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

#nullable enable
namespace Aldator.Client.Net {
    using System;
    
    
    [DebuggerDisplay("{IP}:{Port}")]
    internal class Gateway {
        
        /// <summary>
        /// Counts ordinary connections on loan: a permit is taken when one is handed out and
        /// released in ReleaseConnection, or released before throwing when the gateway has failed.
        /// </summary>
        private SemaphoreSlim _sema;

        /// <summary>
        /// Idle ordinary connections, guarded by _critSec; Pop hands out the most recently returned
        /// connection first, so the least recently used sink to the bottom.
        /// </summary>
        private Stack<Connection> _conns;

        /// <summary>
        /// At most one idle event connection is parked here; it is cleared when handed out and
        /// refilled only when the slot is empty.
        /// </summary>
        private Connection? _eventConnection;

        /// <summary>
        /// Guards _conns, _eventConnection, _failed and the writes to _shuttingDown.
        /// </summary>
        private LeanMonitor _critSec = new LeanMonitor();
        
        private bool _failed;
        
        private bool _shuttingDown;

        /// <summary>
        /// Cached host ID from the server; IPAddress.None means it has not been fetched yet.
        /// Guarded by _hostIdLock.
        /// </summary>
        private IPAddress _hostID = IPAddress.None;

        private readonly object _hostIdLock = new object();

        /// <summary>
        /// Set only when the configured host is not an IP literal; the connect methods fall back to
        /// it when IP is IPAddress.None.
        /// </summary>
        private string _hostName;
        
        /// <summary>
        /// One bit per region ID, read by HasRegion.
        /// </summary>
        public BitArray PartitionMap;

        /// <summary>
        /// A pooled connection unused for at least this long is pinged by PingIdleConnectionsAsync.
        /// </summary>
        private TimeSpan _keepAliveIdleTime;
        
        private ILogger _logger;
        
        public IPAddress IP { get; private set; }

        public ushort Port { get; private set; }

        /// <summary>
        /// While true, new connections go to loopback and ReleaseConnection closes any returned
        /// connection that did not connect to loopback.
        /// </summary>
        public bool IsLocalServer { get; set; }

        public bool UseSecure { get; private set; }

        public string? CertCommonName { get; private set; }

        public bool AllowUntrusted { get; private set; }

        public uint? Version { get; set; }
        
        public bool Failed {
            get {
                try {
                    _critSec.Enter();

                    return _failed;
                }
                finally {
                    _critSec.Exit();
                }
            }
            // Setting true drains and closes every idle connection, including the parked event
            // connection; connections out on loan are closed when returned, because
            // ReleaseConnection checks _failed. Setting false only clears the flag.
            set {
                try {
                    _critSec.Enter();

                    _failed = value;
                    if (_failed) {
                        while (_conns.Count > 0) {
                            Connection conn = _conns.Pop();
                            conn.Close();
                        }
                        _eventConnection?.Close();
                        _eventConnection = null;
                    }
                }
                finally {
                    _critSec.Exit();
                }
            }
        }
        
        public bool ShuttingDown => _shuttingDown;

        public IPAddress LocalIP { get; private set; } = IPAddress.None;

        /// <summary>
        /// A local config overrides maxPoolSize with 128 and targets loopback. Otherwise the host
        /// is parsed as an IP literal; a host name is kept in _hostName with IP set to
        /// IPAddress.None, so each connect resolves the name itself.
        /// </summary>
        public Gateway(Config.GatewayConfig config, int maxPoolSize, bool useSecure, 
                       bool allowUntrusted, string? certCommonName, TimeSpan keepAliveIdleTime, 
                       IPAddress localIP, ILogger? logger) {
            if (config.IsLocal) {
                IsLocalServer = true;
                maxPoolSize = 128;
                IP = IPAddress.Loopback;
            }
            else {
                IsLocalServer = false;
                if(IPAddress.TryParse(config.Host, out IPAddress? ip)) {
                    IP = ip;
                }
                else {
                    _hostName = config.Host;
                    IP = IPAddress.None;
                }
            }
            Port = config.Port;
            UseSecure = useSecure;
            CertCommonName = certCommonName;
            AllowUntrusted = allowUntrusted;
            // Runs through the Failed setter before _conns exists, which works only because the
            // setter touches _conns when the value is true.
            Failed = false;
            _sema = new SemaphoreSlim(maxPoolSize);
            _conns = new Stack<Connection>(maxPoolSize);
            _keepAliveIdleTime = keepAliveIdleTime;
            LocalIP = localIP;
            _logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// Builds the gateway from a server message; the port is rejected above 65535 because it
        /// has to fit a TCP port, so 70000 throws ArgumentOutOfRangeException.
        /// </summary>
        public Gateway(GatewayMessage gwInfo, int maxPoolSize, bool useSecure, bool allowUntrusted, 
                       string? certCommonName, TimeSpan keepAliveIdleTime, 
                       IPAddress localIP, ILogger? logger) {
            IP = gwInfo.Ip;
            if (gwInfo.Port > 65535) {
                throw new ArgumentOutOfRangeException(nameof(gwInfo), gwInfo.Port, "Invalid TCP/IP port");
            }
            Port = gwInfo.Port;
            UseSecure = useSecure;
            CertCommonName = certCommonName;
            AllowUntrusted = allowUntrusted;
            Failed = false;
            SetPartMap(gwInfo.MastMap);
            _sema = new SemaphoreSlim(maxPoolSize);
            _conns = new Stack<Connection>(maxPoolSize);
            _keepAliveIdleTime = keepAliveIdleTime;
            LocalIP = localIP;
            _logger = logger ?? NullLogger.Instance;
        }
        
        /// <summary>
        /// Sets the shutdown flag and closes the idle connections; connections still on loan are
        /// closed when their holders dispose them. Nothing clears the flag again.
        /// </summary>
        public void Shutdown() {
            try {
                _critSec.Enter();

                _shuttingDown = true;
                while (_conns.Count > 0) {
                    Connection conn = _conns.Pop();
                    conn.Close();
                }
                _eventConnection?.Close();
                _eventConnection = null;
            }
            finally {
                _critSec.Exit();
            }
        }
        
        public void SetPartMap(BitArray map) {
            PartitionMap = map;
        }

        /// <summary>
        /// regionId must lie within the map, or BitArray throws ArgumentOutOfRangeException; the
        /// config constructor sets no map, so SetPartMap must run before this.
        /// </summary>
        public bool HasRegion(int regionId) {
            return PartitionMap[regionId];
        }
        
        /// <summary>
        /// Blocks until fewer than the pool limit are on loan, then reuses an idle connection or
        /// creates an unconnected one whose socket opens on its first GetStream. The caller must
        /// dispose it to return the permit.
        /// </summary>
        public Connection GetConnection() {
            _sema.Wait();
            try {
                _critSec.Enter();

                if (_failed) {
                    _sema.Release();
                    throw new IOException("Host is unavailable");
                }
                if (_conns.Count == 0) {
                    return new Connection(this, false);
                }
            
                return _conns.Pop();
            }
            finally {
                _critSec.Exit();
            }
        }
        
        /// <summary>
        /// Same as GetConnection, but waits asynchronously; if ct cancels the wait, no permit is
        /// taken and OperationCanceledException propagates.
        /// </summary>
        public async Task<Connection> GetConnectionAsync(CancellationToken ct) {
            await _sema.WaitAsync(ct).ConfigureAwait(false);
            try {
                _critSec.Enter();

                if (_failed) {
                    _sema.Release();
                    throw new IOException("Host is unavailable");
                }
                if (_conns.Count == 0) {
                    return new Connection(this, false);
                }
            
                return _conns.Pop();
            }
            finally {
                _critSec.Exit();
            }
        }
        
        /// <summary>
        /// Takes no semaphore permit, so the failure path has nothing to release; it returns the
        /// parked event connection or a new one flagged as an event connection.
        /// </summary>
        public Connection GetEventConnection() {           
            try {
                _critSec.Enter();

                if (_failed) {
                    throw new IOException("Host is unavailable");
                }
                if (_eventConnection is not null) {
                    Connection ret = _eventConnection;
                    _eventConnection = null;
                    return ret;
                }
                return new Connection(this, true);
            } 
            finally {
                _critSec.Exit();
            }
        }

        /// <summary>
        /// Called only from Connection.Dispose. The checks run in order: a non-loopback connection
        /// while local is closed, a healthy ordinary connection is pooled, a healthy event
        /// connection fills an empty slot, and everything else is closed, including a second event
        /// connection.
        /// </summary>
        private void ReleaseConnection(Connection conn) {
            bool closeConn = false;
            // Stamped before pooling so the keepalive measures idle time from the moment of
            // return.
            conn.LastUsed = DateTime.UtcNow;
            try {
                _critSec.Enter();
                
                if (IsLocalServer && !conn.IsLoopback) {
                    // The gateway is now a local server, but this connection isn't a loopback connection.
                    // Close the connection...
                    closeConn = true;
                }
                else if (!_failed && !_shuttingDown && !conn.CloseOnDispose && !conn.IsEventConnection) {
                    _conns.Push(conn);
                }
                else if (!_failed && !_shuttingDown && !conn.CloseOnDispose && conn.IsEventConnection && _eventConnection is null) {
                    _eventConnection = conn;
                }
                else {
                    closeConn = true;
                }
            }
            finally {
                _critSec.Exit();
            }
            // Only ordinary connections hold a permit, so only they release one; Close runs after
            // the monitor is exited so that socket teardown never holds the lock.
            if (!conn.IsEventConnection) {
                _sema.Release();
            }
            if (closeConn) {
                conn.Close();
            }
        }
        /// <summary>
        /// Holds _hostIdLock across the round trip, so concurrent callers wait and then reuse the
        /// cached ID. Any failure marks the gateway failed and rethrows; the using block then
        /// returns the connection, which ReleaseConnection closes because _failed is set.
        /// </summary>
        public IPAddress GetHostID(bool isLocalClient) {
            lock(_hostIdLock) {
                if (_hostID != IPAddress.None) {
                    return _hostID;
                }
                using (Connection conn = GetConnection()) {
                    try {
                        Stream stream = conn.GetStream();
                        GetHostIdRequest.WriteToStream(stream, isLocalClient);

                        _hostID = GetHostIdResponse.ReadResponse(stream);
                        return _hostID;
                    }
                    catch (Exception) {
                        Failed = true;
                        throw;
                    }
                }
            }
        }
        
        /// <summary>
        /// A lock cannot be held across await, so the cache is checked under the lock, the request
        /// runs unlocked, and the result is stored under the lock again; concurrent first callers
        /// may each send a request, and the last stored value wins.
        /// </summary>
        public async Task<IPAddress> GetHostIdAsync(bool isLocalClient) {
            IPAddress hostID;
            lock(_hostIdLock) {
                if (_hostID != IPAddress.None) {
                    return _hostID;
                }
            }
            using (Connection conn = await GetConnectionAsync(CancellationToken.None).ConfigureAwait(false)) {
                try {
                    Stream stream = await conn.GetStreamAsync().ConfigureAwait(false);
                    await GetHostIdRequest.WriteToStreamAsync(stream, isLocalClient, CancellationToken.None).ConfigureAwait(false);

                    hostID = await GetHostIdResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                }
                catch (Exception) {
                    Failed = true;
                    throw;
                }                
            }
            lock(_hostIdLock) {
                _hostID = hostID;
            }
            return _hostID;
        }

        /// <summary>
        /// Works in three phases: a quick scan under the lock for any connection past the idle
        /// threshold; then borrowing pooled connections with non-blocking permits; then returning
        /// the ones still fresh and pinging the rest in parallel.
        /// </summary>
        public async Task PingIdleConnectionsAsync() {
            DateTime now = DateTime.UtcNow;
            bool foundIdle = false;
            List<Connection> idleConns;
            
            try {
                _critSec.Enter();

                if (!_failed && _conns.Count > 0) {
                    foreach (Connection conn in _conns) {
                        if (now - conn.LastUsed >= _keepAliveIdleTime) {
                            foundIdle = true;
                            break;
                        }
                    }
                }
            }
            finally {
                _critSec.Exit();
            }
            
            if (!foundIdle) {
                return;
            }
            idleConns = new List<Connection>();
            
            while(true) {
                // Wait(0) takes a permit only if one is free, so each borrowed connection holds a
                // permit exactly as a normal loan does, and its later Dispose releases it.
                if (!(_sema.Wait(0))) {
                    // No connections available.
                    break;
                }
                try {
                    _critSec.Enter();
                    if (_failed) {
                        _sema.Release();
                        break;
                    }
                    else if (_conns.Count == 0) {
                        _sema.Release();
                        break;
                    }
                    else if (_conns.Count == 1 && DateTime.UtcNow - _conns.Peek().LastUsed < _keepAliveIdleTime) {
                        _sema.Release();
                        break;
                    }
                    idleConns.Add(_conns.Pop());
                }
                finally {
                    _critSec.Exit();
                }
            }

            // Walks backwards so that RemoveAt does not shift indexes not yet visited, and so that
            // fresh connections are pushed back in their original stack order, each returning its
            // permit.
            now = DateTime.UtcNow;
            for (int i = idleConns.Count-1 ; i >= 0; i--) {
                Connection conn = idleConns[i];
                if (now - conn.LastUsed < _keepAliveIdleTime) {
                    try {
                        _critSec.Enter();
                        _conns.Push(conn);
                    }
                    finally {
                        _critSec.Exit();
                    }
                    idleConns.RemoveAt(i);
                    _sema.Release();
                }
            }
            if (idleConns.Count == 0) {
                return;
            }

            Task[] pingTasks = new Task[idleConns.Count];
            for (int i=0; i<idleConns.Count; i++) {
                Connection conn = idleConns[i];
                // Each ping writes a cache-size request and reads the reply on a thread-pool task,
                // which keeps the connection's socket active.
                pingTasks[i] = Task.Run(async () => {
                    try {
                        Stream stream = conn.GetStream();
                        await GetClientCacheSizeRequest.WriteToStreamAsync(stream, true, CancellationToken.None).ConfigureAwait(false);
                        await GetClientCacheSizeResponse.ReadResponseAsync(stream).ConfigureAwait(false);
                        _logger.LogTrace(LoggingEvents.KeepaliveCompleted, "Keepalive ping to {IP}:{Port} completed.", IP, Port);
                    }
                    catch (Exception ex) {
                        // A failed ping sets CloseOnDispose so ReleaseConnection closes the
                        // connection instead of pooling it; Dispose in the finally returns the
                        // permit either way.
                        conn.CloseOnDispose = true;
                        _logger.LogWarning(LoggingEvents.KeepaliveFailed, 
                                           "Keepalive ping failed to {IP}:{Port}. The connection will be closed.", IP, Port);
                        _logger.LogDebug(LoggingEvents.KeepaliveException, ex, "Exception details");
                    }
                    finally {
                        conn.Dispose();
                    }
                });
            }
            // The ping lambdas catch their own exceptions, so a failed ping does not make this
            // await throw.
            await Task.WhenAll(pingTasks).ConfigureAwait(false);
        }

        /// <summary>
        /// One gateway link whose socket opens lazily on the first GetStream or GetStreamAsync; the
        /// opened stream is cached as a completed task, and later calls return it. Dispose hands
        /// the connection back to the gateway rather than closing it.
        /// </summary>
        public class Connection : IDisposable {

            public Gateway _gw;
            
            private TcpClient? _tcpClient;

            private Stream? _stream;

            /// <summary>
            /// Null until a connect succeeds; after a failed connect it stays null, so the next
            /// GetStream call builds a fresh TcpClient and tries again.
            /// </summary>
            private Task<Stream>? _cachedStream;
            
            public bool IsEventConnection { get; }

            public bool CloseOnDispose { get; set; }
            
            public Type? PriorResponseType { get; set; }

            public uint PriorDataLength { get; set; }

            public ErrorCode PriorErrorCode { get; set; }

            /// <summary>
            /// Starts at creation time, so a new connection counts as fresh for the keepalive.
            /// </summary>
            public DateTime LastUsed { get; set; } = DateTime.UtcNow;

            /// <summary>
            /// Recorded at connect time from the gateway's IsLocalServer, so ReleaseConnection can
            /// drop connections made before the gateway switched to local.
            /// </summary>
            public bool IsLoopback { get; set; }
            
            public Connection(Gateway gateway, bool isEventConnection) {
                _gw = gateway;
                IsEventConnection = isEventConnection;
            }
            
            public Task<Stream> GetStreamAsync() {
                return GetStreamAsync(0);
            }

            public Task<Stream> GetStreamAsync(int connectTimeoutMillis) {
                // Connections get taken out of the cache and put back once releaesed,
                // so unless we have an existing connection we might as well run async
                // to avoid blocking a thread
                if (_cachedStream is not null) {
                    return _cachedStream;
                }
                // The continuation runs InitializeStream, including any TLS handshake, on its own
                // thread. A connect failure rethrows the antecedent's AggregateException, so the
                // returned task faults with that AggregateException nested inside its own.
                return ConnectAsync(connectTimeoutMillis).ContinueWith(antecedent => {
                    AggregateException? ex = antecedent.Exception;
                    if (ex is null) {
                        InitializeStream();
                        _cachedStream = Task.FromResult(_stream!);
                        return _stream!;
                    }
                    else {
                        throw ex;
                    }
                });
            }
            
            public Stream GetStream() {
                return GetStream(0);
            }

            public Stream GetStream(int connectTimeoutMillis) {
                // Connections get taken out of the cache and put back once releaesed,
                // So we don't have to worry about concurrentcy
                if (_cachedStream is not null) {
                    // The cached task is already complete, so Result returns at once without
                    // blocking.
                    return _cachedStream.Result;
                }
                Connect(connectTimeoutMillis);
                InitializeStream();
                _cachedStream = Task.FromResult(_stream!);
                return _stream!;
            }

            /// <summary>
            /// With LocalIP set, the socket binds to that address on an OS-chosen port (port 0);
            /// otherwise an IPv4 socket is used. The target is loopback for a local server, the IP
            /// literal when there is one, or else the stored host name.
            /// </summary>
            private async Task ConnectAsync(int connectTimeoutMillis) {
                if (_gw.LocalIP != IPAddress.None) {
                    _tcpClient = new TcpClient(new IPEndPoint(_gw.LocalIP, 0)) {
                        NoDelay = true
                    };
                }
                else {
                    _tcpClient = new TcpClient(AddressFamily.InterNetwork) {
                        NoDelay = true
                    };
                }
                IPAddress ip = _gw.IsLocalServer ? IPAddress.Loopback : _gw.IP;
                IsLoopback = _gw.IsLocalServer;
                
                // A timeout of zero or less means no time limit. Otherwise the blocking connect
                // runs on the thread pool and races a delay, and the first to finish decides the
                // outcome.
                if (connectTimeoutMillis > 0) {
                    Task timeoutTask = Task.Delay(connectTimeoutMillis);
                    Task connectTask = Task.Run(() => {
                        if (_gw.IP != IPAddress.None) {
                            _tcpClient.Connect(ip, _gw.Port);
                        }
                        else {
                            _tcpClient.Connect(_gw._hostName, _gw.Port);
                        }
                    });
                    Task compTask = await Task.WhenAny(timeoutTask, connectTask).ConfigureAwait(false);
                    if (compTask == timeoutTask) {
                        throw new TimeoutException($"Connection attempt to gateway at {_gw.IP}:{_gw.Port} timed out after {connectTimeoutMillis} milliseconds.");
                    }
                    // Awaiting the finished connect task surfaces any connect exception that
                    // occurred before the delay expired.
                    await connectTask.ConfigureAwait(false);
                }
                else if (_gw.IP != IPAddress.None) {
                    _tcpClient.Connect(ip, _gw.Port);
                }
                else {
                    _tcpClient.Connect(_gw._hostName, _gw.Port);
                }
            }

            /// <summary>
            /// Synchronous twin of ConnectAsync, with the same endpoint choice; it waits on the
            /// timeout race by blocking on GetResult.
            /// </summary>
            private void Connect(int connectTimeoutMillis) {
                if (_gw.LocalIP != IPAddress.None) {
                    _tcpClient = new TcpClient(new IPEndPoint(_gw.LocalIP, 0)) {
                        NoDelay = true
                    };
                }
                else {
                    _tcpClient = new TcpClient(AddressFamily.InterNetwork) {
                        NoDelay = true
                    };
                }
                IPAddress ip = _gw.IsLocalServer ? IPAddress.Loopback : _gw.IP;
                IsLoopback = _gw.IsLocalServer;
                
                if (connectTimeoutMillis > 0) {
                    Task timeoutTask = Task.Delay(connectTimeoutMillis);
                    Task connectTask = Task.Run(() => {
                        if (_gw.IP != IPAddress.None) {
                            _tcpClient.Connect(ip, _gw.Port);
                        }
                        else {
                            _tcpClient.Connect(_gw._hostName, _gw.Port);
                        }
                    });
                    Task compTask = Task.WhenAny(timeoutTask, connectTask).GetAwaiter().GetResult();
                    if (compTask == timeoutTask) {
                        throw new TimeoutException($"Connection attempt to gateway at {_gw.IP}:{_gw.Port} timed out after {connectTimeoutMillis} milliseconds.");
                    }
                    connectTask.GetAwaiter().GetResult();
                }
                else {
                    if (_gw.IP != IPAddress.None) {
                        _tcpClient.Connect(ip, _gw.Port);
                    }
                    else {
                        _tcpClient.Connect(_gw._hostName, _gw.Port);
                    }
                }
            }

            /// <summary>
            /// Under TLS, the SslStream owns the network stream, so closing it closes that stream
            /// too. The handshake uses CertCommonName as the target host, so it must be set
            /// whenever UseSecure is true. _stream is assigned before the handshake so that Close
            /// can still dispose it if the handshake throws. Plain connections get a
            /// BufferedStream, whose writes reach the socket only when flushed.
            /// </summary>
            private void InitializeStream() {
                if (_gw.UseSecure) {
                    RemoteCertificateValidationCallback validationCb = ValidateServerCertificate;
                    if (_gw.AllowUntrusted) {
                        validationCb = DoNotValidateServerCertificate;
                    }
                    SslStream ssl = new SslStream(_tcpClient!.GetStream(), false, validationCb);
                    _stream = ssl;
                    ssl.AuthenticateAsClient(_gw.CertCommonName!);
                }
                else {
                    NetworkStream ns = _tcpClient!.GetStream();
                    _stream = new BufferedStream(ns);
                }
            }

            public TcpClient? TcpClient => _tcpClient;
            
            /// <summary>
            /// Accepts the certificate only when the platform reported no policy errors, so a name
            /// mismatch, a chain failure or a missing certificate is each rejected.
            /// </summary>
            public static bool ValidateServerCertificate(
                object sender,
                X509Certificate? certificate,
                X509Chain? chain,
                SslPolicyErrors sslPolicyErrors) {
                    
                if (sslPolicyErrors == SslPolicyErrors.None)
                    return true;

                return false;
            }
            
            public static bool DoNotValidateServerCertificate(
                object sender,
                X509Certificate? certificate,
                X509Chain? chain,
                SslPolicyErrors sslPolicyErrors) {
                    
                return true;
            }

            /// <summary>
            /// Closes the stream and then the client, ignoring IO and socket errors so that tearing
            /// down a broken link does not throw; other exceptions still propagate. For a
            /// connection that never connected, both steps do nothing.
            /// </summary>
            public void Close() {
                try {
                    _stream?.Close();
                }
                catch (IOException) {
                    // Ignore.
                }
                catch (SocketException) {
                    // Ignore.
                }

                try {
                    _tcpClient?.Close();
                }
                catch (IOException) {
                    // Ignore
                }
                catch (SocketException) {
                    // Ignore
                }
            }
            
            /// <summary>
            /// Does not close the socket: ReleaseConnection decides whether the connection is
            /// pooled, parked or closed, and it returns the pool permit for ordinary connections.
            /// </summary>
            public void Dispose() {
                _gw.ReleaseConnection(this);
            }
        }
    }
}
