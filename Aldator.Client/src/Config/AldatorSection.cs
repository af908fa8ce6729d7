/*
 * Maps the "aldator.client" configuration section, whose single property "cacheConfigs" holds a
 * collection of cache configurations edited through add, clear and remove child elements.
 */
namespace Aldator.Client.Config
{
    using System.Configuration;

    /// <summary>
    /// Represents the Aldator cache client section in an application configuration file.
    /// </summary>
    internal class AldatorSection : ConfigurationSection
    {
        public AldatorSection()
        {
            // Stores an empty collection under the key the property reads, so the getter has an
            // instance to return.
            this["cacheConfigs"] = new CacheConfigCollection();
        }

        [ConfigurationProperty("cacheConfigs", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(CacheConfigCollection), AddItemName = "add", ClearItemsName = "clear", RemoveItemName = "remove")]
        public CacheConfigCollection CacheConfigurations
        {
            get { return this["cacheConfigs"] as CacheConfigCollection; }
        }

        public static readonly string ConfigSectionName = "aldator.client";
    }
}
