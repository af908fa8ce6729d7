using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    /// <summary>
    /// Provides database discovery, connection testing, migration, 
    /// configuration persistence functionality.
    /// Supports Microsoft SQL Server and PostgreSQL provider 
    /// implementations for pre-production hurdles.
    /// </summary>
    public interface IDatabaseSetupService : IDeploymentCrudService<ActiveCachingDBConfig>
    {
        /// <summary>
        /// Retrieves the current database configuration.
        /// </summary>
        /// <param name="cancellationToken">
        /// Token used to cancel the operation prior to completion.
        /// </param>
        /// <returns>
        /// The current runtime database configuration, or null if no 
        /// configuration exists.
        /// </returns>
        Task<ActiveCachingDBConfig?> GetCurrentConfigurationAsync(
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Saves the specified database configuration.
        /// </summary>
        /// <param name="configuration">Database configuration to save.</param>
        /// <param name="cancellationToken">
        /// Token used to cancel the operation prior to completion.
        /// </param>
        /// <returns>
        /// Result indicating whether the database configuration was saved.
        /// </returns>
        Task<bool> SaveDatabaseConfigurationAsync(
            ActiveCachingDBConfig configuration,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Retrieves metadata for all supported database providers.
        /// </summary>
        /// <returns>
        /// Collection of supported database providers and associated metadata.
        /// </returns>
        IReadOnlyCollection<DatabaseProviderInfo> GetSupportedProviders();

        /// <summary>
        /// Retrieves metadata for a specific database provider.
        /// </summary>
        /// <param name="provider">Database provider identifier.</param>
        /// <returns>
        /// Metadata describing the requested database provider.
        /// </returns>
        DatabaseProviderInfo GetDatabaseProviderInfo(DatabaseProvider provider);

        /// <summary>
        /// Validates a Credentials-First database bootstrap request without
        /// persisting configuration, rotating encryption state, or changing
        /// the active runtime provider.
        /// </summary>
        Task<DatabaseValidationResultInternal> ValidateConfigurationAsync(
            ActiveCachingDBConfig configuration,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Tests connectivity to the specified database using the provided configuration.
        /// </summary>
        /// <param name="configuration">Database configuration to test.</param>
        /// <param name="cancellationToken">
        /// Token used to cancel the operation.
        /// </param>
        /// <returns>
        /// Result indicating whether the database connection succeeded.
        /// </returns>
        Task<DatabaseConnectionTestResult> TestConnectionAsync(
            ActiveCachingDBConfig configuration,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Synchronizes the currently active database configuration from the
        /// configured global persistence store.
        ///
        /// Intended to be invoked by the background polling service on a periodic
        /// schedule so all service instances converge on the same active database
        /// provider over time.
        /// </summary>
        /// <param name="cancellationToken">
        /// Token used to cancel the synchronization attempt.
        /// </param>
        /// <returns>
        /// Result describing whether the local configuration is current,
        /// unavailable, or has been refreshed.
        /// </returns>
        Task<DatabaseConfigurationSyncResult> SynchronizeCurrentConfigurationAsync(
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Completes work that was deferred while an administrator changes the
        /// database provider. The supplied configuration is validated, optionally
        /// migrated to its empty target tables, persisted to the global store, and
        /// signalled for restart if needed.
        /// </summary>
        Task<DatabaseSetupCompletionResult> CompleteProviderChangeAsync(
            ActiveCachingDBConfig configuration,
            CancellationToken cancellationToken = default);
    }
}
