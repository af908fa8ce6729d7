/*
 * Carries the provider, the two databases' connection settings and status metadata, writes them
 * out as indented JSON, and builds a resolved configuration in which each database is reduced to a
 * connection string produced by a caller-supplied resolver.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;

namespace Aldator.Modules.WebService.DatabaseConfiguration
{
    public class ActiveCachingDBConfig
    {
        [JsonIgnore]
        public const string ObjKey = "DBConfiguration";

        public required DatabaseProvider Provider { get; init; }

        public required DatabaseConnectionSettings ACDatabase { get; init; }

        public required DatabaseConnectionSettings ISDatabase { get; init; }

        public string? Stamp { get; set; }

        public string? DatabaseServerIP { get; set; }

        public string? LastModifiedByHostIP { get; set; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public DatabaseConfigurationStatus State { get; set; }

        /// <summary>
        /// Enums, including State, are written as names rather than numbers, and the output is
        /// indented for reading.
        /// </summary>
        public string ToJson()
        {
            JsonSerializerOptions opts = new() { WriteIndented = true };
            opts.Converters.Add(new JsonStringEnumConverter());

            return JsonSerializer.Serialize(this, opts);
        }

        /// <summary>
        /// Each database's settings are passed to the resolver together with the shared Provider;
        /// the result clears ProtectedPassword, and Stamp, DatabaseServerIP and
        /// LastModifiedByHostIP are not carried over.
        /// </summary>
        public DBConfiguration ToDBConfiguration(IDatabaseConnectionStringResolver connectionStringResolver)
        {
            // Throws ArgumentNullException before any resolution is attempted when no resolver is
            // given.
            ArgumentNullException.ThrowIfNull(connectionStringResolver);

            return new DBConfiguration()
            {
                Provider = this.Provider,
                State    = this.State,

                ACDatabase = new DatabaseConnectionSettings()
                {
                    ConnectionString = connectionStringResolver.Resolve(Provider, ACDatabase),
                    ProtectedPassword = null
                },

                ISDatabase = new DatabaseConnectionSettings()
                {
                    ConnectionString = connectionStringResolver.Resolve(Provider, ISDatabase),
                    ProtectedPassword = null
                },
            };
        }
    }
}
