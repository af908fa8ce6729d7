/*
 * Holds fixed default values for client connection settings. The bool, int, double and string
 * entries are compile-time constants, copied into each caller when it is compiled, while the
 * TimeSpan, IPAddress, GatewayMode and remaining int entries are static readonly fields read at
 * run time.
 */
using System;

namespace Aldator.Client
{
static class ConnectionDefaults
{
    public const bool     UseSecure                 = false;
    public const string   CertificateCommonName     = null;
    public const bool     AllowUntrusted            = true;
    public static readonly GatewayMode GatewayMode  = GatewayMode.Public;
    public const int      MaxPoolSize               = 16;
    public const int      MaxRequestRetries         = 2;
    public const int      EventConnectionCount      = 4;
    public const bool     IgnoreKeyAppId            = false;
    public const double   NotReadyTimeoutSecs       = 2;
    public const int      ConnectionPoolLimit       = 128;
    public static readonly TimeSpan KeepaliveIdleTime = TimeSpan.Zero;
    public static readonly int BootstrapConnectTimeout = 0;
    public static readonly int GatewayRecoveryDelay = 0;
    public static readonly int MaxBootstrapRetries = 0;
    public static readonly int BootstrapRetryDelay = 100;
    /// <summary>
    /// IPAddress.None is a non-null address value, so readers of this default get an object rather
    /// than a null reference.
    /// </summary>
    public static readonly System.Net.IPAddress LocalIP = System.Net.IPAddress.None;
}
}
