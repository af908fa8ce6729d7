using System.Collections.ObjectModel;

namespace Aldator.Client.Config
{
    /// <summary>
    /// The cache settings of an <see cref="AldatorSection"/>.
    /// </summary>
    internal class CacheConfigCollection : Collection<CacheConfig>
    {
    }
}
