using Aldator.Modules.WebService.DatabaseConfiguration;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    public enum LocalDatabaseConfigurationStatusEnum
    {
        Configured,
        Missing,
        RefusedToSwitch,
        EncryptionKeyUnavailable,
        ChangeInProgress,
    }

    /// <summary>
    /// Represents the abstraction for reading and writing database 
    /// configuration information.
    /// Implementations may store configuration in a local embedded 
    /// database, a AldaTor cache/map, configuration services, or other 
    /// system.
    /// </summary>
    public interface IDatabaseConfigurationStore
    {
        DatabaseConfigurationState LocalDatabaseConfigurationStatus { get; set; }
       
        /// <summary>
        /// Reads the current database configuration from the configured store.
        /// </summary>
        /// <param name="cancellationToken">
        /// Token used to cancel the read operation.
        /// </param> 
        /// <returns>
        /// The current database configuration if it exists; otherwise null.
        /// </returns> 
        Task<ActiveCachingDBConfig?> ReadAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Saves the database configuration to the configured store.
        /// </summary>
        /// <param name="configuration">Database configuration to persist.</param>
        /// <param name="cancellationToken">
        /// Token used to cancel the write operation.
        /// </param>
        Task SaveAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken);
    }
}
