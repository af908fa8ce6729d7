namespace Aldator.Client
{
    /// <summary>
    /// Specify the desired mode of operation when performing a <see cref="Grid.GetWithGeoDistributed"/> call.
    /// </summary>
    public enum GeoServerReadMode : byte
    {
        /// <summary>
        /// Do not include specifying remote mode.
        /// </summary>
        None = 0,

        /// <summary>
        /// Request object to be returned from a remote site.
        /// </summary>
        Remote = 1,
    }
}
