/*
 * Persists the serialized state of module instances in PostgreSQL, one row per pair of module name
 * and instance id. InitializeAsync optionally creates the tables, then checks that the stored
 * schema version is 1. Later calls rely on that check having passed. Save, load and delete each
 * open and dispose their own connection, so no connection state is shared between calls. Saving
 * and loading convert objects to and from byte arrays through the serializer and deserializer
 * delegates supplied by the caller.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common.PersistenceProviderDefinitions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Modules.Persistence.Postgresql;

/// <summary>
/// Provides PostgreSql-based persistence for InProcess modules.
/// </summary>
/// <typeparam name="TSydavanObject">The type of SYDAVAN object being persisted.</typeparam>
public class PostgreSQLPersistenceProvider<TSydavanObject> : PersistenceProvider<TSydavanObject>
{
    private readonly PostgreSQLPersistenceProviderDefinition _providerDef;
    private readonly Func<Stream, TSydavanObject> _deserializer;
    private readonly Action<TSydavanObject, Stream> _serializer;
    private readonly ILogger _logger;

    /// <summary>
    /// The script can run on every start without harm: the tables are created only if absent, and
    /// the version row is inserted only while the info table is empty, so a rerun never adds a
    /// second version row.
    /// </summary>
    private static readonly string _schemaSql =
        """

        CREATE TABLE IF NOT EXISTS "AldatorModuleInstances" (
            "ModuleName" varchar(255) NOT NULL,
            "InstanceId" varchar(255) NOT NULL,
            "SydavanObject" bytea,
            CONSTRAINT "PK_AldatorModuleInstances" PRIMARY KEY ("ModuleName", "InstanceId")
        );

        CREATE TABLE IF NOT EXISTS "AldatorModuleSchemaInfo" (
            "SchemaVersion" integer NOT NULL
        );

        INSERT INTO "AldatorModuleSchemaInfo" ("SchemaVersion")
            SELECT 1
            WHERE NOT EXISTS (SELECT 1 FROM "AldatorModuleSchemaInfo");

        """;

    /// <summary>
    /// Initializes a new instance of <see cref="PostgreSQLPersistenceProvider{TSydavanObject}"/>.
    /// </summary>
    /// <param name="moduleName">The name of the module.</param>
    /// <param name="providerDef">The PostgreSql persistence provider definition.</param>
    /// <param name="deserializer">A function that creates a new instance of TSydavanObject and initializes it from
    /// from the given stream.</param>
    /// <param name="serializer">An action that serializes a given instance of a TSydavanObject to the given destination stream.</param>
    /// <param name="logger">An optional ILogger for logging.</param>
    /// <exception cref="ArgumentNullException">If any of the arguments are null.</exception>
    public PostgreSQLPersistenceProvider(string moduleName, PostgreSQLPersistenceProviderDefinition providerDef,
        Func<Stream, TSydavanObject> deserializer, Action<TSydavanObject, Stream> serializer,
        ILogger logger)
        : base(moduleName)
    {
        // Only these three arguments are checked here. moduleName goes straight to the base class.
        _providerDef = providerDef ?? throw new ArgumentNullException(nameof(providerDef));
        _deserializer = deserializer ?? throw new ArgumentNullException(nameof(deserializer));
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        // Falling back to NullLogger lets every later logging call skip a null check.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public override async Task InitializeAsync()
    {
        await using NpgsqlConnection conn = new NpgsqlConnection(_providerDef.ConnectionString);
        await conn.OpenAsync();

        // When creation is turned off, both tables must already exist, or the version query below
        // fails.
        if (_providerDef.CreateTableIfMissing)
        {
            await conn.ExecuteAsync(_schemaSql);
        }

        // QuerySingleAsync throws if the info table holds no rows or more than one, so exactly one
        // version row is required.
        int curVersion = await conn.QuerySingleAsync<int>(
            """SELECT "SchemaVersion" FROM "AldatorModuleSchemaInfo";""");

        // For example, a stored version of 2 stops initialization with an exception, before any
        // instance data is read or written.
        if (curVersion != 1)
        {
            throw new AldatorModuleException(
                $"Unsupported PostgreSQL persistence schema version {curVersion}. Current supported version is 1.");
        }
    }

    /// <inheritdoc />
    public override async Task DeleteAsync(string instanceId)
    {
        int rowsAffected;
        await using (NpgsqlConnection conn = new NpgsqlConnection(_providerDef.ConnectionString))
        {
            await conn.OpenAsync();

            // Deleting a row that does not exist affects 0 rows and is not treated as an error.
            // The count is only logged.
            rowsAffected = await conn.ExecuteAsync("""

                                                   DELETE FROM "AldatorModuleInstances"
                                                   WHERE "ModuleName" = @ModuleName AND "InstanceId" = @InstanceId;
                                                   """,
                new { ModuleName, InstanceId = instanceId });
        }

        _logger.LogDebug("Deleted {RowsAffected} rows for {ModuleName}\\{InstanceId}",
            rowsAffected, ModuleName, instanceId);
    }

    /// <inheritdoc />
    public override async Task<TSydavanObject?> LoadAsync(string instanceId)
    {
        byte[]? sydavanObjBytes;
        await using (NpgsqlConnection conn = new NpgsqlConnection(_providerDef.ConnectionString))
        {
            await conn.OpenAsync();

            // The primary key allows at most one matching row. The result is null both when no row
            // exists and when the stored column is NULL, and both cases are reported as not found.
            sydavanObjBytes = await conn.QuerySingleOrDefaultAsync<byte[]?>("""

                                                  SELECT "SydavanObject"
                                                  FROM "AldatorModuleInstances"
                                                  WHERE "ModuleName" = @ModuleName AND "InstanceId" = @InstanceId;
                                                  """,
                new { ModuleName, InstanceId = instanceId });
        }

        if (sydavanObjBytes == null)
        {
            _logger.LogDebug("No persisted object found for {ModuleName}\\{InstanceId}", ModuleName, instanceId);
            // For a reference type the caller gets null. For a value type it gets that type's
            // default value.
            return default;
        }

        // The stream wraps the loaded bytes and starts at position 0, so the deserializer reads
        // the whole stored payload.
        using var ms = new MemoryStream(sydavanObjBytes);

        try
        {
            TSydavanObject? obj = _deserializer(ms);
            _logger.LogDebug("Loaded object for {ModuleName}\\{InstanceId}", ModuleName, instanceId);
            return obj;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize persisted object for {ModuleName}\\{InstanceId}",
                ModuleName, instanceId);
            // The original exception is kept as the inner exception, so callers can see why
            // deserialization failed.
            throw new AldatorModuleException(
                $"Failed to deserialize persisted object for {ModuleName}\\{instanceId}", ex);
        }
    }

    /// <inheritdoc />
    public override async Task SaveAsync(string instanceId, TSydavanObject sydavanObject)
    {
        // Serializing before a connection is opened means a serialization failure never opens a
        // connection.
        using var ms = new MemoryStream();

        try
        {
            _serializer(sydavanObject, ms);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to serialize object for {ModuleName}\\{InstanceId} while persisting.",
                ModuleName, instanceId);
            throw new AldatorModuleException(
                $"Failed to serialize object for {ModuleName}\\{instanceId} while persisting", ex);
        }

        // ToArray copies everything written to the stream, whatever its current position.
        byte[] sydavanObjBytes = ms.ToArray();

        int rowsAffected;
        await using (NpgsqlConnection conn = new NpgsqlConnection(_providerDef.ConnectionString))
        {
            await conn.OpenAsync();

            // This is an upsert on the primary key: a new pair inserts a row, and an existing pair
            // has its SydavanObject replaced.
            rowsAffected = await conn.ExecuteAsync(
                """

                INSERT INTO "AldatorModuleInstances" ("ModuleName", "InstanceId", "SydavanObject")
                VALUES (@ModuleName, @InstanceId, @SydavanObject)
                ON CONFLICT ("ModuleName", "InstanceId")
                DO UPDATE SET "SydavanObject" = EXCLUDED."SydavanObject";
                """,
                new { ModuleName, InstanceId = instanceId, SydavanObject = sydavanObjBytes });
        }

        // Both the insert path and the update path normally report one affected row. Zero rows is
        // only logged as a warning and is not thrown.
        if (rowsAffected > 0)
        {
            _logger.LogDebug("Saved object for {ModuleName}\\{InstanceId}", ModuleName, instanceId);
        }
        else
        {
            _logger.LogWarning("No rows affected while persisting object for {ModuleName}\\{InstanceId}",
                ModuleName, instanceId);
        }
    }
}
