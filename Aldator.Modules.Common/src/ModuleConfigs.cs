/*
 * Defines the settings object stored for each module or connector and gives access to the grid
 * cache that holds those objects. GetCache returns one cache per connection string and reuses it
 * on later calls with the same string. That cache serializes settings as camel-case JSON and keeps
 * a small least-recently-used client cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Aldator.Client;
using Aldator.Modules.Abstractions;

namespace Aldator.Modules.Common
{
    /// <summary>
    /// JSON configuration settings for a Module or Connector.
    /// Its properties are case insensitive when deserialized.
    /// </summary>
    public class ModuleConfig
    {
        /// <summary>  
        /// Constructor
        /// </summary>
        public ModuleConfig ()
        {
        }
        
        /// <summary>  
        /// The name of the persistence provider to use.
        /// </summary>
        public string PersistenceProviderName { get; set; }

        /// <summary>  
        /// The policy specifying whether cache data structures are
        /// kept in-memory but also persisted to backing storage or not.  On initialization we determine
        /// how we should get cache definitions: from code or backing cache.  Note that we create only
        /// one cache instance to the backing case even if we have multiple cache model instances,
        /// which has factored into this design, so loading the same definition current works okay
        /// in the 'mixed' case but might not in the future.
        /// </summary>
        public BackingStorePolicy  BackingStorePolicy { get; set; }

        /// <summary>  
        /// The write-behind interval, in seconds.
        /// </summary>
        public int WriteBehindIntervalSecs { get; set; } = 5;
        
        /// <summary>  
        /// List of machine learning algorithm types needed by this IG
        /// </summary>
        public List<string> MachineLearningAlgorithms { get; set; } = new List<string>();

        /// <summary>  
        /// The name of the alerting provider to use.
        /// </summary>
        public string AlertProviderName { get; set; }

        /// <summary>  
        /// The identifier of the associated Azure DT model to use.
        /// </summary>
        public string AzureDigitalTwinModelIdentifier { get; set; }
    }


    /// <summary>  
    /// Provides access to the module configurations cache.
    /// </summary>
    public static class ModuleConfigs
    {
        // Module configuration caches, keyed by the connection string.
        private static readonly ConcurrentDictionary<string, Cache<string, ModuleConfig>> _moduleConfigCachesByConn =
            new ConcurrentDictionary<string, Cache<string, ModuleConfig>>();

        /// <summary>  
        /// Returns a reference to the cache containing the module configurations.  
        /// </summary>
        public static Cache<string, ModuleConfig> GetCache(GridConnection conn)
        {
            // A null connection is rejected before its ConnectionString is read for the lookup.
            if (conn == null)
            {
                throw new ArgumentNullException("conn", "GridConnection cannot be null.");
            }
            // Two GridConnection objects with the same connection string share one cache, and
            // every cache uses the fixed Constants.ModuleConfigNamespace name. The LRU client
            // cache holds up to 10 configurations locally, so repeated reads of the same module's
            // settings may be answered without a trip to the grid.
            return _moduleConfigCachesByConn.GetOrAdd(conn.ConnectionString,
                new CacheBuilder<string, ModuleConfig>(Constants.ModuleConfigNamespace, conn).
                SetSerialization(CamelCaseJsonSerialization.Serialize, CamelCaseJsonSerialization.Deserialize<ModuleConfig>).
                SetClientCache("LRU", 10).Build());
        }
    }
}
