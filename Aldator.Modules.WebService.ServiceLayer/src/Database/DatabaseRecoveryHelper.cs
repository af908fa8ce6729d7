/*
 * Replaces the shared database configuration with a fresh SQLite setup that points at two local
 * files and has no server address or passwords. The method builds that configuration, publishes it
 * under a fixed key in a cache namespace reached through the grid connection, flags the local
 * status, and then persists the configuration through the store, in that order.
 */
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration;

namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    public class DatabaseRecoveryHelper
    {
        private readonly IDatabaseConfigurationStore _databaseConfigurationStore;
        private readonly GridConnection _gridConnection;

        public DatabaseRecoveryHelper(GridConnection gridConnection, IDatabaseConfigurationStore databaseConfigurationStore)
        {
            _gridConnection = gridConnection;
            _databaseConfigurationStore = databaseConfigurationStore;
        }

        public async Task MarkDBConfigurationAsUnrecoverable(string errorMsg)
        {
            // A new hex Guid stamp is generated on every call, so each fallback configuration
            // carries a distinct stamp. No server IP and null passwords leave nothing in it that
            // needs decrypting.
            var dbConfig = new ActiveCachingDBConfig
            {
                State = DatabaseConfigurationStatus.WaitingForServer,
                Provider = DatabaseProvider.Sqlite,
                Stamp = Guid.NewGuid().ToString("N"),
                DatabaseServerIP = null,
                LastModifiedByHostIP = SLHelper.GetActiveAdapterWithGateway()?.ToString(),
                ACDatabase = new DatabaseConnectionSettings
                {
                    ConnectionString = @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\sydavan_activecaching_web.db;Mode=ReadWriteCreate",
                    ProtectedPassword = null,
                },
                ISDatabase = new DatabaseConnectionSettings
                {
                    ConnectionString = @"Data Source=C:\ProgramData\AldaTor Software\WebService.Api\aldator_identityservice.db;Mode=ReadWriteCreate",
                    ProtectedPassword = null,
                }
            };

            // Values are written as camel-case JSON, so readers of this namespace must deserialize
            // the same way.
            var dbConfigCache = new CacheBuilder<string, ActiveCachingDBConfig>(Constants.DBConfigNamespace, _gridConnection)
            .SetSerialization(CamelCaseJsonSerialization.Serialize<ActiveCachingDBConfig>, CamelCaseJsonSerialization.Deserialize<ActiveCachingDBConfig>)
            .Build();

            dbConfigCache.AddOrUpdate("DBConfiguration", dbConfig);

            // The flag is set on the store before SaveAsync runs.
            _databaseConfigurationStore.LocalDatabaseConfigurationStatus.Status = LocalDatabaseConfigurationStatusEnum.EncryptionKeyUnavailable;

            await _databaseConfigurationStore.SaveAsync(dbConfig, CancellationToken.None);
        }
    }
}
