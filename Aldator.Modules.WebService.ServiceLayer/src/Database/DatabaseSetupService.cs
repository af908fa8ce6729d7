/*
 * Keeps one database configuration record in a shared grid cache, stored under a single fixed key,
 * and reconciles it with a local copy kept on each host. SynchronizeCurrentConfigurationAsync
 * reads both copies and handles the first case that applies: publish the local copy, stop at an
 * error marker, refuse a SQLite record bound to another host, wait for a change in progress, or
 * replace the local copy. CompleteProviderChangeAsync validates a new configuration, moves its
 * passwords out of the connection strings into encrypted secrets, and writes the result to both
 * stores marked ChangeInProgress. A later synchronization on the host named in
 * LastModifiedByHostIP commits that change. Keys a host lacks are requested from that same host
 * before the cluster copy is stored locally, and every path sets the local store's
 * LocalDatabaseConfigurationStatus.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Npgsql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using logging = Microsoft.Extensions.Logging;

namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    /// <summary>
    /// Cache reads and writes go through the base class's GetAsync and AddOrUpdateAsync, using the
    /// cache named by CacheName and the key from GetKeyForItem.
    /// </summary>
    public class DatabaseSetupService : DeploymentCrudService<ActiveCachingDBConfig>, IDatabaseSetupService
    {
        /// <summary>
        /// Holds this host's copy of the configuration and the LocalDatabaseConfigurationStatus
        /// object; every synchronization and change path sets that status before it returns.
        /// </summary>
        private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
        private readonly logging.ILogger<DatabaseSetupService> _logger;
        private readonly IDatabaseConnectionService _databaseConnectionService;
        /// <summary>
        /// Used only when a key referenced by the cluster record is missing from this host's secret
        /// store.
        /// </summary>
        private readonly IDatabaseEncryptionKeyExchangeService _keyExchangeService;
        /// <summary>
        /// Receives only newly generated keys, in ProtectDatabasePasswords; existing keys are
        /// looked up through the platform secret stores instead.
        /// </summary>
        private readonly IDatabaseEncryptionKeyProvider _keyProvider;
        /// <summary>
        /// Supplies the connection string passed to the base class on every cache read and write.
        /// </summary>
        private readonly GridConnection _gridConnection;
        private readonly IConfiguration _configuration;

        public DatabaseSetupService(
            IDatabaseConfigurationStore databaseConfigurationStore,
            IDatabaseConnectionService databaseConnectionService,
            IDatabaseEncryptionKeyExchangeService keyExchangeService,
            IDatabaseEncryptionKeyProvider keyProvider,
            GridConnection gridConnection,
            Aldator.Modules.WebService.ServiceLayer.Deployment.DeploymentService deploymentService,
            IConfiguration configuration,
            logging.ILogger<DatabaseSetupService> logger) : base(deploymentService)
        {
            _databaseConfigurationStore = databaseConfigurationStore;
            _databaseConnectionService = databaseConnectionService;
            _keyExchangeService = keyExchangeService;
            _keyProvider = keyProvider;
            _gridConnection = gridConnection;
            _configuration = configuration;
            _logger = logger;
        }

        protected override string CacheName => Constants.DBConfigNamespace;

        /// <summary>
        /// Every configuration maps to the same key, so there is a single record slot that every
        /// save targets; the literal must match the one GetCurrentConfigurationAsync reads.
        /// </summary>
        protected override string GetKeyForItem(ActiveCachingDBConfig item)
        {
            // Null is rejected even though the returned key never depends on the item.
            if(item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return "DBConfiguration";
        }

        protected override Cache<string, ActiveCachingDBConfig> BuildCache(GridConnection gridConnection, string cacheName)
        {
            // Values are stored as camel-case JSON, so all hosts sharing this cache must use the
            // same serializer pair to read records written by the others.
            var cache = new CacheBuilder<string, ActiveCachingDBConfig>(cacheName, gridConnection)
                .SetSerialization(
                    CamelCaseJsonSerialization.Serialize<ActiveCachingDBConfig>,  // the serializer
                    CamelCaseJsonSerialization.Deserialize<ActiveCachingDBConfig>) // the deserializer
                .Build();
            _logger.LogInformation("Building the database configuration cache with the {serializer} serializer.", nameof(CamelCaseJsonSerialization)); 

            return cache;
        }

        public async Task<ActiveCachingDBConfig?> GetCurrentConfigurationAsync(
            CancellationToken cancellationToken = default)
        {
            string connectionString = _gridConnection.ConnectionString;

            // Reads with the same fixed key that GetKeyForItem returns; a null result is the case
            // SynchronizeCurrentConfigurationAsync treats as "no cluster record yet".
            return await GetAsync(connectionString, "DBConfiguration");
        }

        public async Task<bool> SaveDatabaseConfigurationAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default)
        {
            string connectionString = _gridConnection.ConnectionString;

            // Passes through the base AddOrUpdateAsync result; every caller in this class ignores
            // it.
            return await AddOrUpdateAsync(connectionString, configuration);
        }

        /// <summary>
        /// Builds a new array on each call, one entry per provider. SQLite alone needs no server
        /// credentials and is not marked for distributed deployment, which matches its host-bound
        /// handling during synchronization.
        /// </summary>
        public IReadOnlyCollection<DatabaseProviderInfo> GetSupportedProviders()
        {
            return new[]
            {
            new DatabaseProviderInfo
            {
                Provider = DatabaseProvider.SqlServer,
                DisplayName = "SQL Server provider",
                RequiresServerCredentials = true,
                SupportsDatabaseCreation = true,
                SupportsDistributedDeployment = true,
                ConnectionStringExampleAC =
                    "Server=myDatabaseServer;Database=ActiveCaching;" +
                    "User Id=myUsername;Password=myPassword;TrustServerCertificate=True;",
                ConnectionStringExampleIS =
                    "Server=myDatabaseServer;Database=AldatorIdentity;" +
                    "User Id=myUsername;Password=myPassword;TrustServerCertificate=True;"
            },
            new DatabaseProviderInfo
            {
                Provider = DatabaseProvider.PostgreSQL,
                DisplayName = "PostgreSQL provider",
                RequiresServerCredentials = true,
                SupportsDatabaseCreation = true,
                SupportsDistributedDeployment = true,
                ConnectionStringExampleAC =
                    "Host=myDatabaseServer;Port=5432;" +
                    "Database=ActiveCaching;Username=postgres;Password=myPassword;",
                ConnectionStringExampleIS =
                    "Host=myDatabaseServer;Port=5432;" +
                    "Database=AldatorIdentity;Username=postgres;Password=myPassword;"
            },
            new DatabaseProviderInfo
            {
                Provider = DatabaseProvider.Sqlite,
                DisplayName = "SQLite provider",
                RequiresServerCredentials = false,
                SupportsDatabaseCreation = true,
                SupportsDistributedDeployment = false,
                ConnectionStringExampleAC =
                    @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\sydavan_activecaching_web.db;Mode=ReadWriteCreate",
                ConnectionStringExampleIS =
                    "Data Source=C:\\ProgramData\\AldaTor Software\\" +
                    "WebService.Api\\aldator_identityservice.db;Mode=ReadWriteCreate"
            }
        };
        }

/// <summary>
/// Returns the same descriptions as GetSupportedProviders for one provider, or null for any enum
/// value without a case; the two lists have to be edited together.
/// </summary>
public DatabaseProviderInfo? GetDatabaseProviderInfo(
    DatabaseProvider provider)
{
    DatabaseProviderInfo? databaseProviderInfo = null;

    switch (provider)
    {
        case DatabaseProvider.SqlServer:
            databaseProviderInfo = new()
            {
                Provider = DatabaseProvider.SqlServer,
                DisplayName = "SQL Server provider",
                RequiresServerCredentials = true,
                SupportsDatabaseCreation = true,
                SupportsDistributedDeployment = true,
                ConnectionStringExampleAC =
                    "Server=myDatabaseServer;Database=ActiveCaching;" +
                    "User Id=myUsername;Password=myPassword;TrustServerCertificate=True;",
                ConnectionStringExampleIS =
                    "Server=myDatabaseServer;Database=AldatorIdentity;" +
                    "User Id=myUsername;Password=myPassword;TrustServerCertificate=True;"
            };
            break;

        case DatabaseProvider.PostgreSQL:
            databaseProviderInfo = new()
            {
                Provider = DatabaseProvider.PostgreSQL,
                DisplayName = "PostgreSQL provider",
                RequiresServerCredentials = true,
                SupportsDatabaseCreation = true,
                SupportsDistributedDeployment = true,
                ConnectionStringExampleAC =
                    "Host=myDatabaseServer;Port=5432;" +
                    "Database=ActiveCaching;Username=postgres;Password=myPassword;",
                ConnectionStringExampleIS =
                    "Host=myDatabaseServer;Port=5432;" +
                    "Database=AldatorIdentity;Username=postgres;Password=myPassword;"
            };
            break;

        case DatabaseProvider.Sqlite:
            databaseProviderInfo = new()
            {
                Provider = DatabaseProvider.Sqlite,
                DisplayName = "SQLite provider",
                RequiresServerCredentials = false,
                SupportsDatabaseCreation = true,
                SupportsDistributedDeployment = false,
                ConnectionStringExampleAC =
                    @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\sydavan_activecaching_web.db;Mode=ReadWriteCreate",
                ConnectionStringExampleIS =
                    @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\aldator_identityservice.db;Mode=ReadWriteCreate"
            };
            break;
    }

    return databaseProviderInfo;
}

        /// <summary>
        /// Delegates entirely to the connection service; CompleteProviderChangeAsync runs the same
        /// check before it saves anything.
        /// </summary>
        public async Task<DatabaseValidationResultInternal> ValidateConfigurationAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default)
        {
            return await _databaseConnectionService.ValidateAndTestConnectionAsync(configuration, cancellationToken);
        }

        /// <summary>
        /// Success is true only when both connection strings are non-blank, and each blank one adds
        /// one entry to Errors. Example: both blank gives two errors and Success false.
        /// </summary>
        public async Task<DatabaseConnectionTestResult> TestConnectionAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default)
        {
            List<string> errors = [];

            if(string.IsNullOrWhiteSpace(configuration.ACDatabase.ConnectionString))
            {
                errors.Add("The Application database connection string is required.");
            }

            if(string.IsNullOrWhiteSpace(configuration.ISDatabase.ConnectionString))
            {
                errors.Add("The Identity Service database connection string is required.");
            }

            return new DatabaseConnectionTestResult
            {
                Success = errors.Count == 0,
                ACDatabaseExists = true,
                ISDatabaseExists = true,
                DatabaseConnectionSucceeded = true,
                Errors = errors,
                Message = "The connection to the database server succeeded."
            };
        }

        /// <summary>
        /// The checks run in a fixed order and the first match returns: error marker, missing
        /// cluster record, SQLite record from another host, change in progress, equivalence, and
        /// finally replacement of the local copy.
        /// </summary>
        public async Task<DatabaseConfigurationSyncResult> SynchronizeCurrentConfigurationAsync(CancellationToken cancellationToken = default)
        {
            // The local copy is expected to be present, since it is used below without a null
            // check.
            var localConfiguration = await _databaseConfigurationStore.ReadAsync(cancellationToken);
            var aldaTorConfiguration = await GetCurrentConfigurationAsync(cancellationToken);

            // A SQLite record in Error state is the marker written by
            // MarkDBConfigurationInStoreAsUnrecoverable. While it is in the cache, every host
            // stops here until an administrator replaces it.
            if(IsDBConfigurationInManualRecoveryMode(aldaTorConfiguration))
            {
                return ReturnDBConfigurationErrorStatus("The AldaTor database configuration references encryption key that is no longer available. The database settings will need to be restored manually by an administrator.");
            }

            // No configuration in AldaTor store: publish the local one, but only after the
            // encryption keys it references have been confirmed to be available on this host.
            if (aldaTorConfiguration is null)
            {
                try
                {
                    // Only this host's secret store is inspected, and no peer is asked.
                    // PlatformNotSupportedException and CryptographicException are not caught
                    // here, so they reach the caller.
                    EnsureLocalEncryptionKeysAvailable(localConfiguration);
                }
                catch(InvalidOperationException)
                {
                    return await MarkDBConfigurationInStoreAsUnrecoverable(localConfiguration.Provider, "Failed to ensure that the required local encryption key is available (the store had no DB configuration): The database settings will need to be restored manually by an administrator.");
                }

                // The server address is resolved from the AC connection string only. When it is
                // null, the record is still published, but it keeps whatever Stamp, State and IP
                // fields the local copy already had.
                IPAddress? localDatabaseServerIP = await SLHelper.GetDatabaseServerIPAsync(localConfiguration.ACDatabase.ConnectionString, _logger, cancellationToken);

                if(localDatabaseServerIP != null)
                {
                    // An existing stamp is kept, so a local copy on another host with the same
                    // stamp still compares as equivalent in AreEquivalent.
                    if(string.IsNullOrEmpty(localConfiguration.Stamp))
                    {
                        localConfiguration.Stamp = Guid.NewGuid().ToString("N"); // Generate a one-time stamp identifying this configuration
                    }

                    // The state is forced to Normal, so other hosts take the published record
                    // through the equivalence path rather than treating it as a staged change.
                    localConfiguration.State = DatabaseConfigurationStatus.Normal;           
                    localConfiguration.DatabaseServerIP = localDatabaseServerIP.ToString();

                    // Hosts that lack a key later send their request toward LastModifiedByHostIP,
                    // so this marks this host as the source for the keys of the published record.
                    IPAddress? localIP = SLHelper.GetActiveAdapterWithGateway(_logger);
                    if (localIP != null)
                    {
                        localConfiguration.LastModifiedByHostIP = localIP.ToString();
                    }

                    _logger.LogInformation("GetDatabaseServerIPAsync for the '{x}' provider returned {ip}.", localConfiguration.Provider.GetDisplayName(), localDatabaseServerIP.ToString());
                }
                else
                {
                    _logger.LogWarning("GetDatabaseServerIPAsync for the '{x}' provider returned 'null'.", localConfiguration.Provider.GetDisplayName());
                }

                // The same object is written to the cluster and then to the local store, so both
                // carry the same stamp and compare equal on the next run. The local write uses
                // CancellationToken.None, so a cancellation after the cluster write cannot skip
                // it.
                await SaveDatabaseConfigurationAsync(localConfiguration, cancellationToken);

                await _databaseConfigurationStore.SaveAsync(localConfiguration, CancellationToken.None);
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = localConfiguration.Provider;
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.Configured; 

                _logger.LogInformation("A local database configuration for the '{x}' provider was added to AldaTor store.", localConfiguration.Provider.GetDisplayName());

                return new DatabaseConfigurationSyncResult
                {
                    State = DatabaseConfigurationSyncState.UpdatedAldaTorStore,
                    Message = "The local database configuration was saved to AldaTor."
                };
            }

            // A SQLite configuration in AldaTor stores a file path bound to one particular host. In the event
            // a host encounters a SQLite configuration whose database server IP in the store doesn't match the
            // local IP of this running instance, leave the AldaTor store unchanged.
            IPAddress? localIPaddr;
            if (aldaTorConfiguration.Provider == DatabaseProvider.Sqlite)
            {
                localIPaddr = SLHelper.GetActiveAdapterWithGateway(_logger);
                if (aldaTorConfiguration.DatabaseServerIP != null && localIPaddr != null &&
                    !localIPaddr.ToString().Equals(aldaTorConfiguration.DatabaseServerIP))
                {
                    if (localConfiguration.DatabaseServerIP == null) // to cover the situation if this instance just joined the grid
                    {
                        // After this save the local copy carries the stored IP, so on later runs
                        // this branch only sets the status.
                        await _databaseConfigurationStore.SaveAsync(aldaTorConfiguration, CancellationToken.None);
                    }

                    // The status reports the cluster record's provider, which is SQLite here,
                    // whether or not the local copy was saved.
                    _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = aldaTorConfiguration.Provider;
                    _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.RefusedToSwitch;

                    return new DatabaseConfigurationSyncResult
                    {
                        State = DatabaseConfigurationSyncState.RefusedToSwitch,
                        Message = "The database object in AldaTor store contains SQLite configuration, but its IP address differs from the local one."
                    };
                }
            }
            
            // Only the host named in LastModifiedByHostIP commits a staged change. That is the
            // host that ran CompleteProviderChangeAsync, and all other hosts report InProgress
            // without writing either store.
            if(aldaTorConfiguration.State == DatabaseConfigurationStatus.ChangeInProgress)
            {
                IPAddress? localIP = SLHelper.GetActiveAdapterWithGateway(_logger);
                
                // If this host has no address, the left side is compared with null, so it can only
                // match a record whose LastModifiedByHostIP is also null.
                if(aldaTorConfiguration.LastModifiedByHostIP == localIP?.ToString())
                {
                    // A new stamp on commit makes every other host's local copy, which still holds
                    // the previous stamp, compare as different by stamp. Those hosts then pull the
                    // record with restart required.
                    aldaTorConfiguration.Stamp = Guid.NewGuid().ToString("N"); // Generate a one-time stamp identifying this configuration
                    aldaTorConfiguration.State = DatabaseConfigurationStatus.Normal;
                    await SaveDatabaseConfigurationAsync(aldaTorConfiguration, cancellationToken);
                    await _databaseConfigurationStore.SaveAsync(aldaTorConfiguration, CancellationToken.None);
                    _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = aldaTorConfiguration.Provider;
                    _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.Configured;
                    _logger.LogInformation($"The database configuration change was completed by host {localIP?.ToString()}.");

                    return new DatabaseConfigurationSyncResult
                    {
                        State = DatabaseConfigurationSyncState.Committed,
                        Message = "The database configuration change was completed."
                    };
                }

                // Records the provider of the local copy, which stays unchanged on this host while
                // the change is pending.
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = localConfiguration.Provider;
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.ChangeInProgress;
                _logger.LogInformation("The database configuration change originated by host " + aldaTorConfiguration.LastModifiedByHostIP + " is in progress.");

                return new DatabaseConfigurationSyncResult
                {
                    State = DatabaseConfigurationSyncState.InProgress,
                    Message = "The database configuration change is in progress."
                };
            }

            // Reached for any cluster state other than ChangeInProgress that the branches above
            // did not handle, including a non-SQLite record in Error state.
            var (isEquivalent, restartRequiredInCaseOfMismatch) = AreEquivalent(aldaTorConfiguration, localConfiguration);

            if(isEquivalent)
            {
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = localConfiguration.Provider;
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.Configured;

                return new DatabaseConfigurationSyncResult
                {
                    State = DatabaseConfigurationSyncState.NoChange,
                    Message = "The local and AldaTor database configurations match."
                };
            }

            try
            {
                // Keys the cluster record references but this host lacks are fetched first, so the
                // local copy is replaced only after every referenced key is in this host's store.
                await EnsureEncryptionKeysAvailableAsync(
                    aldaTorConfiguration,
                    cancellationToken);
            }
            catch(InvalidOperationException)
            { 
                // Only the InvalidOperationException raised when no key came back leads to the
                // marker. A CryptographicException for a bad identifier or key length, or an
                // unsupported platform, propagates to the caller.
                return await MarkDBConfigurationInStoreAsUnrecoverable(aldaTorConfiguration.Provider, "Failed to ensure that the required encryption key is available: none of the AldaTor hosts were able to share the master key. The database settings will need to be restored manually by an administrator.");
            }

            _logger.LogInformation($"Replacing the local database configuration with the '{aldaTorConfiguration.Provider.GetDisplayName()}' one from AldaTor store (restartRequired = {restartRequiredInCaseOfMismatch}).");  

            // The whole cluster record, including State and Stamp, replaces the local copy, so the
            // next run compares equal by stamp.
            await _databaseConfigurationStore.SaveAsync(aldaTorConfiguration, CancellationToken.None);
            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = aldaTorConfiguration.Provider;
            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.Configured;

            // The restart flag comes from AreEquivalent. Only a stamp match where the local copy
            // has no DatabaseServerIP yields a plain LocalStoreUpdate; every other mismatch
            // requires a restart.
            var result = new DatabaseConfigurationSyncResult
            {
                State = restartRequiredInCaseOfMismatch
                    ? DatabaseConfigurationSyncState.LocalConfigurationUpdatedRestartRequired
                    : DatabaseConfigurationSyncState.LocalStoreUpdate,
                Message = $"The local '{localConfiguration.Provider.GetDisplayName()}' database configuration was updated with the '{aldaTorConfiguration.Provider.GetDisplayName()}' configuration from AldaTor store."
            };

            return result;
        }

        /// <summary>
        /// Overwrites the cluster record with a password-free SQLite configuration in Error state,
        /// which is exactly the pattern IsDBConfigurationInManualRecoveryMode detects, so every
        /// host then stops at the first step of synchronization. The local store is not written;
        /// only its status changes, recording the provider the failure was about. The returned
        /// message is fixed, and errorMsg only goes to the log.
        /// </summary>
        private async Task<DatabaseConfigurationSyncResult> MarkDBConfigurationInStoreAsUnrecoverable(DatabaseProvider provider, string errorMsg)
        {
            _logger.LogError(errorMsg);

            ActiveCachingDBConfig newConfig = new ActiveCachingDBConfig
            {
                State = DatabaseConfigurationStatus.Error,
                Provider = DatabaseProvider.Sqlite,
                Stamp = Guid.NewGuid().ToString("N"),
                DatabaseServerIP = null,
                LastModifiedByHostIP = SLHelper.GetActiveAdapterWithGateway(_logger)?.ToString(),  
                ACDatabase = new DatabaseConnectionSettings { ConnectionString = @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\sydavan_activecaching_web.db;Mode=ReadWriteCreate", ProtectedPassword = null },
                ISDatabase = new DatabaseConnectionSettings { ConnectionString = @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\aldator_identityservice.db;Mode=ReadWriteCreate", ProtectedPassword = null },
            };

            // Uses CancellationToken.None, so a cancellation cannot stop the marker from being
            // written once the error has been logged.
            await SaveDatabaseConfigurationAsync(newConfig, CancellationToken.None);

            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = provider;
            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.EncryptionKeyUnavailable;

            return new DatabaseConfigurationSyncResult
            {
                State = DatabaseConfigurationSyncState.MarkedAsUnrecoverable,
                Message = "The AldaTor database configuration references encryption key that is no longer available. The database settings will need to be restored manually by an administrator."
            };
        }

        /// <summary>
        /// True only for a non-null record that is both SQLite and Error; null, or any other
        /// provider in Error state, gives false.
        /// </summary>
        private bool IsDBConfigurationInManualRecoveryMode(ActiveCachingDBConfig? aldaTorConfiguration)
        {
            bool retval = false;

            if (aldaTorConfiguration is not null)
            {               
                if (aldaTorConfiguration.Provider == DatabaseProvider.Sqlite && aldaTorConfiguration.State == DatabaseConfigurationStatus.Error)
                {
                    retval = true;
                }
            }

            return retval;
        }

        /// <summary>
        /// Writes nothing to either store, because it is reached only when the marker is already in
        /// the cache. It sets the local status, always with SQLite as the provider, and returns the
        /// given message.
        /// </summary>
        private DatabaseConfigurationSyncResult ReturnDBConfigurationErrorStatus(string errorMsg)
        {
            _logger.LogError(errorMsg);

            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = DatabaseProvider.Sqlite;
            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.EncryptionKeyUnavailable; 

            return new DatabaseConfigurationSyncResult
            {
                State = DatabaseConfigurationSyncState.MarkedAsUnrecoverable,
                Message = errorMsg
            };
        }

        /// <summary>
        /// Stages a change and does not commit it: validate, carry over the current stamp, mark
        /// ChangeInProgress with this host as modifier, encrypt the passwords, then write to the
        /// cluster and then the local store. The next SynchronizeCurrentConfigurationAsync on this
        /// host finds its own address in LastModifiedByHostIP, assigns a new stamp and sets Normal.
        /// A failed validation returns before anything is written.
        /// </summary>
        public async Task<DatabaseSetupCompletionResult> CompleteProviderChangeAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default)
        {
            // Read before validation so the existing stamp can be carried over; a null result
            // leaves the incoming Stamp as the caller sent it.
            var currentConfiguration = await GetCurrentConfigurationAsync(cancellationToken);

            var validationResult = await _databaseConnectionService.ValidateAndTestConnectionAsync(configuration, cancellationToken);
            if (!validationResult.Success)
            {
                return new DatabaseSetupCompletionResult
                {
                    Success = false,
                    RestartRequired = false,
                    Message = validationResult.Message,
                    Errors = validationResult.Errors
                };
            }

            try
            {
                // When the cluster record has a stamp, it overrides whatever the caller sent, so
                // the staged record keeps the current stamp until the commit replaces it.
                if(!string.IsNullOrEmpty(currentConfiguration?.Stamp))
                {
                    configuration.Stamp = currentConfiguration.Stamp;
                }

                // Mark the configuration as one in progress
                configuration.State = DatabaseConfigurationStatus.ChangeInProgress;

                // Recording this host is what lets it, and no other host, commit the change later.
                // If no address is found, any LastModifiedByHostIP already on the incoming
                // configuration is kept.
                IPAddress? localIP = SLHelper.GetActiveAdapterWithGateway(_logger);
                if (localIP != null)
                {
                    configuration.LastModifiedByHostIP = localIP.ToString();
                }

                // If the server address cannot be resolved, DatabaseServerIP keeps its incoming
                // value.
                IPAddress? dbIP = await SLHelper.GetDatabaseServerIPAsync(configuration.ACDatabase.ConnectionString, _logger, cancellationToken);
                if(dbIP != null)
                {
                    configuration.DatabaseServerIP = dbIP.ToString();
                }

                // Replace the plaintext DB passwords with protected secrets encrypted with a key
                // stored outside the AldaTor cache. SQLite requires no DB password.
                var configToSave = ProtectDatabasePasswords(configuration);

                // The encrypted copy is written to the cluster before the local store. An
                // exception from either write lands in the catch below.
                await SaveDatabaseConfigurationAsync(configToSave, CancellationToken.None);

                // Marking the local store as changing

                await _databaseConfigurationStore.SaveAsync(configToSave, CancellationToken.None);

                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Provider = configToSave.Provider;
                _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.ChangeInProgress;

                _logger.LogInformation("The new '{Provider}' database configuration was saved locally and to the AldaTor store.", configToSave.Provider.GetDisplayName());

                configToSave = null;

                _logger.LogInformation("Database setup completed successfully.");

                // RestartRequired is true on every successful path, because the new provider is
                // only staged here.
                return new DatabaseSetupCompletionResult
                {
                    Success = true,
                    RestartRequired = true,
                    Message =
                        "The database configuration was saved successfully. " +
                        "The service must be restarted to activate the new provider."
                };
            }
            catch (Exception ex)
            {
                // Any exception after validation, including an unsupported provider or a key-store
                // failure, becomes a failure result. Errors holds ex.WriteTo() split on newline
                // characters.
                return new DatabaseSetupCompletionResult
                {
                    Success = false,
                    RestartRequired = false,
                    Message = ex.Message,
                    Errors = ex.WriteTo().Split('\n')
                };
            }
        }

        /// <summary>
        /// Builds and returns a new configuration from copies made with `with`, without assigning
        /// to the input. One random 32-byte key and one identifier are shared by the AC and IS
        /// passwords. The key is handed to the key provider only if at least one password was
        /// actually encrypted, and the in-memory buffer is zeroed in every case.
        /// </summary>
        private ActiveCachingDBConfig ProtectDatabasePasswords(  ActiveCachingDBConfig configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            // SQLite does not require a database password.
            if(configuration.Provider == DatabaseProvider.Sqlite)
            {
                // For SQLite no key is generated, any previous protected passwords are cleared,
                // and the connection strings are kept as given.
                return new ActiveCachingDBConfig
                {
                    Provider = configuration.Provider,
                    ACDatabase = configuration.ACDatabase with { ProtectedPassword = null },
                    ISDatabase = configuration.ISDatabase with { ProtectedPassword = null },
                    Stamp = configuration.Stamp,
                    DatabaseServerIP = configuration.DatabaseServerIP,
                    LastModifiedByHostIP = configuration.LastModifiedByHostIP,
                    State = configuration.State
                };
            }

            // Format "N" gives 32 hex digits without hyphens, the exact form the key-availability
            // checks accept with TryParseExact.
            string keyId = Guid.NewGuid().ToString("N");
            byte[] encryptionKey = RandomNumberGenerator.GetBytes(32);

            try
            {
                DatabaseConnectionSettings acSettings =
                    ProtectDatabasePassword(
                        configuration.Provider,
                        configuration.ACDatabase,
                        keyId,
                        encryptionKey);

                DatabaseConnectionSettings isSettings =
                    ProtectDatabasePassword(
                        configuration.Provider,
                        configuration.ISDatabase,
                        keyId,
                        encryptionKey);

                // Store the local key only when at least one database password needed protection.
                if(acSettings.ProtectedPassword is not null ||
                    isSettings.ProtectedPassword is not null)
                {
                    // If StoreKey throws, the finally below still clears the buffer and the
                    // exception reaches CompleteProviderChangeAsync's catch.
                    _keyProvider.StoreKey(keyId, encryptionKey);
                }

                return new ActiveCachingDBConfig
                {
                    Provider = configuration.Provider,
                    ACDatabase = acSettings,
                    ISDatabase = isSettings,
                    Stamp = configuration.Stamp,
                    DatabaseServerIP = configuration.DatabaseServerIP,
                    LastModifiedByHostIP = configuration.LastModifiedByHostIP,
                    State = configuration.State
                };
            }
            finally
            {
                // Clears the key whether the encryption succeeded or threw.
                CryptographicOperations.ZeroMemory(encryptionKey);
            }
        }

        /// <summary>
        /// Parses one connection string with the provider's own builder, removes the password, and
        /// returns a copy carrying the password as an encrypted secret. Example: for SQL Server
        /// "Server=s;User Id=u;Password=p", the result holds the string without Password and a
        /// secret for "p" under keyId. When there is nothing to encrypt, ProtectedPassword is null.
        /// The string is rebuilt by the builder even then, so its keyword form may differ from the
        /// input, which matters to the ordinal comparison in AreEquivalent.
        /// </summary>
        private static DatabaseConnectionSettings ProtectDatabasePassword(
            DatabaseProvider provider,
            DatabaseConnectionSettings settings,
            string keyId,
            byte[] key)
        {
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
            ArgumentNullException.ThrowIfNull(key);

            // Integrated Windows / Active Directory authentication has no separate DB-authentication password to store.
            string connectionString = settings.ConnectionString;

            string? password;

            switch(provider)
            {

                case DatabaseProvider.SqlServer:

                {
                    SqlConnectionStringBuilder builder =
                        new(connectionString);

                    // With integrated security, any Password in the string is dropped and nothing
                    // is encrypted.
                    if(builder.IntegratedSecurity)
                    {
                        builder.Remove("Password");

                        return settings with
                        {
                            ConnectionString = builder.ConnectionString,
                            ProtectedPassword = null
                        };
                    }

                    password = builder.Password;

                    // An empty password needs no protection. If the other database has none
                    // either, no key is stored at all.
                    if(string.IsNullOrEmpty(password))
                    {
                        return settings with
                        {
                            ConnectionString = builder.ConnectionString,
                            ProtectedPassword = null
                        };
                    }

                    builder.Remove("Password");
                    connectionString = builder.ConnectionString;

                    break;
                }

                case DatabaseProvider.PostgreSQL:

                {
                    NpgsqlConnectionStringBuilder builder =
                        new(connectionString);

                    // Same rule as for SQL Server, but without an integrated-security shortcut:
                    // only a non-empty password is encrypted.
                    password = builder.Password;

                    if(string.IsNullOrEmpty(password))
                    {
                        return settings with
                        {
                            ConnectionString = builder.ConnectionString,
                            ProtectedPassword = null
                        };
                    }

                    builder.Remove("Password");
                    connectionString = builder.ConnectionString;

                    break;
                }

                // SQLite requires no DB password. Remove any old protected password from the cluster-wide
                // configuration and persist the connection string.
                case DatabaseProvider.Sqlite:
                    return settings with
                    {
                        ProtectedPassword = null
                    };

                // Any other provider value throws, and CompleteProviderChangeAsync reports it as a
                // failed setup.
                default:
                    throw new NotSupportedException(
                        $"Database provider '{provider}' is not supported.");
            }

            // The KeyId on the resulting secret is what the key-availability checks read to find
            // the matching key on each host.
            ProtectedSecret protectedPassword =
                Encrypter.Encrypt(
                    password,
                    keyId,
                    key);

            return settings with
            {
                ConnectionString = connectionString,
                ProtectedPassword = protectedPassword
            };
        }

        /// <summary>
        /// For each distinct key identifier in the two protected passwords, checks the platform
        /// secret store. A missing key is requested through the key exchange service,
        /// length-checked and saved. It throws InvalidOperationException when no key comes back,
        /// which the caller turns into the unrecoverable marker; format, length and platform
        /// problems throw other types. Example: AC and IS sharing one KeyId produce a single
        /// lookup.
        /// </summary>
        private async Task EnsureEncryptionKeysAvailableAsync(
        ActiveCachingDBConfig configuration,
        CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            // SQLite stores no DB password.
            if (configuration.Provider == DatabaseProvider.Sqlite)
            {
                return;
            }

            // A configuration from an older build may not contain key identifiers.
            // A well-formed configuration contains the DB key identifier.
            string[] keyIds =
                new[]{
                configuration.ACDatabase.ProtectedPassword?.KeyId,
                configuration.ISDatabase.ProtectedPassword?.KeyId}
            .Where(keyId => !string.IsNullOrWhiteSpace(keyId))
            .Select(keyId => keyId!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

            // Identifiers come from both protected passwords with blanks removed and duplicates
            // collapsed, so a configuration without secrets loops zero times.
            foreach (string keyId in keyIds)
            {
                // Existing key identifiers are formatted by Guid.NewGuid().ToString("N") and must be
                // recognized on every supported platform.
                if(!Guid.TryParseExact(keyId, "N", out _))
                {
                    // The identifier format is rejected before any secret store is created from
                    // it.
                    throw new CryptographicException($"The database encryption key identifier '{keyId}' has an invalid format.");
                }

                // Windows: LocalMachine-scoped DPAPI. Linux: systemd encrypted credential storage bound to host key and TPM when available.
                ISecretStore? keyStore = null;

                // Each identifier gets its own store instance, and the choice depends only on the
                // operating system.
                if (OperatingSystem.IsWindows())
                {
                    keyStore = DpapiSecretStore.CreateKeyStore(keyId);
                }
                else if (OperatingSystem.IsLinux())
                {
                    keyStore = SystemdCredsSecretStore.CreateKeyStore(keyId);
                }

                if (keyStore == null)
                {
                    throw new PlatformNotSupportedException("Database encryption-key storage is supported only on Windows and Linux.");
                }

                if (keyStore.Exists)
                {
                    _logger.LogDebug("Database encryption key '{KeyId}' is already available locally.",
                        keyId);

                    continue;
                }

                _logger.LogInformation("Database encryption key '{KeyId}' is not available locally. " +
                    "Requesting it from another AldaTor host.", keyId);

                // The request is directed by the record's LastModifiedByHostIP. In
                // CompleteProviderChangeAsync that is the host that generated and stored the key.
                byte[]? key =
                    await _keyExchangeService.RequestKeyAsync(
                        keyId,
                        configuration.LastModifiedByHostIP!,
                        cancellationToken);

                if (key is null)
                {
                    throw new InvalidOperationException(
                        $"Database encryption key '{keyId}' could not be retrieved from any other AldaTor host.");
                }

                try
                {
                    // Validate an AES-256 key before persisting it.
                    if (key.Length != 32)
                    {
                        throw new CryptographicException(
                            $"Database encryption key '{keyId}' has an invalid length of {key.Length} bytes. An AES-256 key must contain exactly 32 bytes.");
                    }
                    // Saved only after the length check; a wrong length throws, and the finally
                    // still zeroes the buffer first.
                    keyStore!.Save(key);

                    _logger.LogInformation("The retrieved data encryption key was stored locally.");
                }
                // The local copy of the key is no longer necessary after it has been stored.
                finally
                {
                    // Runs on both the save path and the throw path, so the fetched key does not
                    // stay in this array.
                    CryptographicOperations.ZeroMemory(key);
                    keyStore = null;
                }
            }
        }

        /// <summary>
        /// Synchronous, local-only counterpart of EnsureEncryptionKeysAvailableAsync: same
        /// identifier collection and format check, but a missing key throws
        /// InvalidOperationException instead of being requested from a peer. It is used before a
        /// local record is published when the cluster has none.
        /// </summary>
        private static void EnsureLocalEncryptionKeysAvailable(ActiveCachingDBConfig configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            if(configuration.Provider == DatabaseProvider.Sqlite)
            {
                return;
            }

            // The platform check runs before any identifiers are gathered, so it throws on other
            // systems even for a non-SQLite configuration with no protected passwords.
            if(!OperatingSystem.IsWindows() &&
                !OperatingSystem.IsLinux())
            {
                throw new PlatformNotSupportedException(
                    "The database encryption-key storage is currently supported only on Windows and Linux.");
            }

            // Configurations written by an older build may not contain key identifiers. A well-formed
            // current configuration contains one DB encryption key identifier.
            string[] keyIds =
                new[]
                {
                configuration.ACDatabase.ProtectedPassword?.KeyId,
                configuration.ISDatabase.ProtectedPassword?.KeyId
                }
                .Where(keyId => !string.IsNullOrWhiteSpace(keyId))
                .Select(keyId => keyId!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            foreach(string keyId in keyIds)
            {
                ISecretStore? keyStore;

                // Existing key identifiers are formatted by
                // Guid.NewGuid().ToString("N") and must be
                // recognized on every supported platform.
                if(!Guid.TryParseExact(keyId, "N", out _))
                {
                    throw new CryptographicException(
                        $"The database encryption key identifier '{keyId}' has an invalid format.");
                }

                // Windows: LocalMachine-scoped DPAPI. Linux: systemd credentials bound to host key and TPM when available.
                keyStore = null;

                if (OperatingSystem.IsWindows())
                {
                    keyStore = DpapiSecretStore.CreateKeyStore(keyId);
                }
                else if (OperatingSystem.IsLinux())
                {
                    keyStore = SystemdCredsSecretStore.CreateKeyStore(keyId);
                }

                // Republishing this configuration would publish a key identifier that remote
                // hosts cannot resolve.
                if (keyStore == null || !keyStore.Exists)
                {
                    throw new InvalidOperationException(
                        $"The local database configuration references encryption key '{keyId}', " +
                        "but that key is not available on this host. The configuration cannot " +
                        "be republished to AldaTor.");
                }
            }
        }

        /// <summary>
        /// Returns whether the local copy matches the cluster record and, if not, whether adopting
        /// the cluster copy needs a restart. When both stamps are present they alone decide;
        /// otherwise provider and both database settings are compared. Example: cluster "a1" and
        /// local "A1" with a DatabaseServerIP gives (true, true); the same with a null local IP
        /// gives (false, false); an empty cluster stamp falls back to field comparison.
        /// </summary>
        private static (bool IsEquivalent, bool restartRequiredInCaseOfMismatch) AreEquivalent(
        ActiveCachingDBConfig current,
        ActiveCachingDBConfig local)
        {
            // A local configuration with the same Stamp as the one in AldaTor but without a
            // DatabaseServerIP has not been completed on this host yet. Treat it as not
            // equivalent, without requiring a restart.
            if(local.DatabaseServerIP == null &&
                !string.IsNullOrWhiteSpace(current.Stamp) &&
                !string.IsNullOrWhiteSpace(local.Stamp) &&
                string.Equals(current.Stamp,
                    local.Stamp,
                    StringComparison.OrdinalIgnoreCase))
            {
                return (false, false);
            }

            // Compare the stamp when possible.
            if(!string.IsNullOrWhiteSpace(current.Stamp) &&
               !string.IsNullOrWhiteSpace(local.Stamp))
            {
                return (string.Equals(current.Stamp, local.Stamp, StringComparison.OrdinalIgnoreCase), true);
            }

            // The fallback for records without a stamp on either side; State, Stamp and both IP
            // fields play no part, and any mismatch here also requires a restart.
            return (
                current.Provider == local.Provider &&
                AreEquivalent(current.ACDatabase, local.ACDatabase) &&
                AreEquivalent(current.ISDatabase, local.ISDatabase), true
            );
        }

        /// <summary>
        /// Connection strings compare ordinally, so a difference in keyword case or order counts as
        /// a mismatch.
        /// </summary>
        private static bool AreEquivalent(
            DatabaseConnectionSettings current,
            DatabaseConnectionSettings local)
        {
            return string.Equals(
                    current.ConnectionString,
                    local.ConnectionString,
                    StringComparison.Ordinal) &&
                AreEquivalent(
                    current.ProtectedPassword,
                    local.ProtectedPassword);
        }

        /// <summary>
        /// The same instance, or both null, counts as equal, and exactly one null counts as
        /// different. Otherwise every field must match exactly, so two secrets with different
        /// nonces differ even if they protect the same password.
        /// </summary>
        private static bool AreEquivalent(ProtectedSecret? current,
            ProtectedSecret? local)
        {
            if(ReferenceEquals(current, local))
            {
                return true;
            }

            if(current is null ||
                local is null)
            {
                return false;
            }

            return current.Version == local.Version &&
                string.Equals(
                    current.KeyId,
                    local.KeyId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    current.Nonce,
                    local.Nonce,
                    StringComparison.Ordinal) &&
                string.Equals(
                    current.CipherText,
                    local.CipherText,
                    StringComparison.Ordinal) &&
                string.Equals(
                    current.Tag,
                    local.Tag,
                    StringComparison.Ordinal);
        }
    }
}
