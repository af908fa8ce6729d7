/*
 * Reads and rewrites the DatabaseConfiguration section of one JSON settings file whose path is
 * fixed at construction, and keeps every other top-level section of that file as it was. ReadAsync
 * and SaveAsync both take the same semaphore before touching the file, so within one instance a
 * read never sees a half-written save and two saves never interleave. SaveImplAsync expects its
 * caller to hold that lock already. A save writes a temporary file in the same directory and then
 * swaps it in, rather than rewriting the target in place. LocalDatabaseConfigurationStatus is
 * separate in-memory state that the extension methods read.
 */
using Aldator.Modules.WebService.DatabaseConfiguration;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Database;

public class DatabaseConfigurationStore : IDatabaseConfigurationStore
{
    /// <summary>
    /// Starts as Sqlite with Configured. Nothing in this class changes it; callers set it, and the
    /// extension methods base their answers on it.
    /// </summary>
    public DatabaseConfigurationState LocalDatabaseConfigurationStatus { get; set; } =
        new() { Provider = Aldator.Modules.Common.DatabaseProvider.Sqlite, Status = LocalDatabaseConfigurationStatusEnum.Configured };

    //All access to appsettings file is synchronized with this semaphore.
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    private string _destinationPath;

    /// <summary>
    /// Lets hand-edited settings files contain comments and trailing commas. Skipped comments are
    /// not kept in the node tree, so a save writes the file back without them.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Enums are written as names, for example Provider as "Sqlite", and the same options are used
    /// when reading, so the file stays readable and round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    public DatabaseConfigurationStore(string destinationPath)
    {
        // Rejects a null, empty or whitespace path at construction, so the file calls later never
        // receive one.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        this._destinationPath = destinationPath;
    }

    /// <summary>
    /// Reads DatabaseConfiguration from the separate's machine OS appsettings.{windows|linux}.json
    /// </summary>
    public async Task<ActiveCachingDBConfig> ReadAsync(CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, the exception is thrown before the try, so Release
        // is not called for a lock that was never taken.
        await _fileLock.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_destinationPath))
            {
                throw new FileNotFoundException("The application settings file was not found.", _destinationPath);
            }

            var jsonContent = await File.ReadAllTextAsync(_destinationPath, cancellationToken);
            // Parsing the literal null gives a null node, and an array or scalar root is not a
            // JsonObject, so each of these fails here.
            if (JsonNode.Parse(jsonContent, documentOptions: DocumentOptions) is not JsonObject root)
            {
                throw new JsonException("The configuration file root must be a JSON object.");
            }

            var databaseConfigurationNode = root["DatabaseConfiguration"];
            // Also taken when the section is present but set to JSON null, because the indexer
            // returns null for that value too.
            if (databaseConfigurationNode is null)
            {
                throw new InvalidOperationException("The DatabaseConfiguration section was not found.");
            }

            return databaseConfigurationNode.Deserialize<ActiveCachingDBConfig>(SerializerOptions)
                ?? throw new JsonException("Unable to deserialize DatabaseConfiguration.");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Saves DatabaseConfiguration only to the separate's machine corresponding OS appsettings.{windows|linux}.json
    /// </summary>
    public async Task SaveAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken)
    {
        // The argument is checked before waiting, so a null configuration never takes the lock.
        ArgumentNullException.ThrowIfNull(configuration);

        await _fileLock.WaitAsync(cancellationToken);
        try
        {
            await SaveImplAsync(configuration, cancellationToken);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Must run with _fileLock held, because it reads the current file and then replaces it, and
    /// nothing else keeps those two steps together.
    /// </summary>
    private async Task SaveImplAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken)
    {
        //First create the required directories if not existing
        var directory = Path.GetDirectoryName(_destinationPath)
            ?? throw new InvalidOperationException("The configuration path to appsettings.{windows|linux}.json has no parent directory.");

        // Does nothing if the directory already exists.
        Directory.CreateDirectory(directory);

        //Then preserve the existing configurations in the chosen appsettings.{windows|linux}.json file
        JsonObject rootNode;

        if (File.Exists(_destinationPath))
        {
            var jsonContent = await File.ReadAllTextAsync(_destinationPath, cancellationToken);
            rootNode = JsonNode.Parse(jsonContent, documentOptions: DocumentOptions) as JsonObject
                ?? throw new JsonException($"The root of '{_destinationPath}' must be a JSON object.");
        }
        else
        {
            // With no existing file, the saved file contains only the DatabaseConfiguration
            // section.
            rootNode = [];
        }

        var updatedNode = JsonSerializer.SerializeToNode(configuration, SerializerOptions)
            ?? throw new JsonException("Unable to serialize DatabaseConfiguration.");

        // Change only the DatabaseConfiguration element in the json configuration
        rootNode["DatabaseConfiguration"] = updatedNode;

        //Store it to the actual file
        var updatedConfigurations = rootNode.ToJsonString(SerializerOptions);

        // The name is a dot, the target's file name, a GUID as 32 hex digits and ".tmp", for
        // example ".appsettings.linux.json.<32 hex digits>.tmp". It sits in the target's
        // directory, so the later move stays on the same volume.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(_destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            await File.WriteAllTextAsync(temporaryPath, updatedConfigurations, cancellationToken);

            // On Windows, File.Replace swaps in the new file and keeps the previous contents as
            // "<path>.bak", and ignoreMetadataErrors lets it go on when attributes cannot be
            // merged. A plain move is used only when no target exists. Elsewhere, Move with
            // overwrite renames over the target.
            if (OperatingSystem.IsWindows())
            {
                if (File.Exists(_destinationPath))
                {
                    var backupPath = $"{_destinationPath}.bak";
                    File.Replace(
                        sourceFileName: temporaryPath,
                        destinationFileName: _destinationPath,
                        destinationBackupFileName: backupPath,
                        ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(temporaryPath, _destinationPath);
                }
            }
            else
            {
                File.Move(temporaryPath, _destinationPath, overwrite: true);
            }
        }
        finally
        {
            // After a successful swap the temporary file is gone, so this only removes a leftover
            // from a failed write or move.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
