namespace Aldator.Client.Net
{
    /// <summary>
    /// App ids the grid reserves. Cache ids from <see cref="RegionMapper.AppNameToAppId"/> are at
    /// most Max; the ids with a top nibble of 3 belong to the grid itself.
    /// </summary>
    static class SystemAppIds
    {
        public const uint Max = 0x0FFFFFFFu;
        public const uint GridLogLevel = 0x0FFFFFFFu;   // holds the grid's log level, not a cache
        public const uint Internal = 0x30000000u;
        public const uint AppNames = 0x30000001u;       // the app-name registration objects (ObjectKeyForAppNameRegistration)
    }
}
