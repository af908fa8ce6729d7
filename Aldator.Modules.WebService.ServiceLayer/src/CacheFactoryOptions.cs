namespace Aldator.Modules.WebService.ServiceLayer;

public static class CacheFactoryOptions
{
    /// <summary>
    /// Timeout in milliseconds for connecting to cache. Default is 5000ms (5 seconds).
    /// </summary>
    public static int ConnectTimeoutMs { get; set; } = 5000;
}
