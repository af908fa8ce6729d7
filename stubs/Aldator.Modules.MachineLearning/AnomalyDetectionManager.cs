/*
 * Stand-in for the maker's machine learning library (Aldator.Modules.MachineLearning): the trained
 * algorithm of a model's anomaly detection, kept in the grid. Key of an algorithm, its settings and
 * its data: MachineLearningTrainedAlgorithmInfo.GetStoreKey(model, algorithm).
 * - the trained algorithm (a zip) in "__aldator_ml_algorithms";
 * - its metadata, the zip's "metadata.json" entry (MachineLearningAlgorithmRetrainingSettings as
 *   JSON), in Constants.MachineLearningRetrainingSettingsNamespace;
 * - its retraining data in "__aldator_ml_retraining_data_<key>" (see RetrainingDataManager).
 * Training and scoring are not part of this stand-in.
 */
using System.IO.Compression;
using System.Text;
using Aldator.Client;
using Aldator.Client.QuerySupport;
using Aldator.Modules.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Aldator.Modules.MachineLearning;

public class AnomalyDetectionManager
{
    private const string AlgorithmsNamespace = "__aldator_ml_algorithms";

    private readonly string _modelName;
    private readonly string _algorithmReferenceName;
    private readonly string _connectionString;
    private readonly ILogger _logger;

    public AnomalyDetectionManager(string modelName, string algorithmReferenceName, string connectionString, ILogger logger)
    {
        _modelName = modelName;
        _algorithmReferenceName = algorithmReferenceName;
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// The retraining data gathered for the algorithm, as CSV text (empty when there is none).
    /// </summary>
    public Task<string> GetNewTrainingDataAsCsvFileAsync()
        => new RetrainingDataManager(_connectionString, _logger).GetDataAsCsvAsync(_modelName, _algorithmReferenceName);

    /// <summary>
    /// The algorithm's zip file, or null when the store holds none.
    /// </summary>
    public async Task<Stream> GetAlgorithmFromStoreAsync()
    {
        var cache = GetCache<byte[]>(await GridConnection.ConnectAsync(_connectionString), AlgorithmsNamespace);
        var response = await cache.ReadAsync(MachineLearningTrainedAlgorithmInfo.GetStoreKey(_modelName, _algorithmReferenceName));

        return response.Result == ServerResult.Retrieved ? new MemoryStream(response.Value) : null;
    }

    public async Task DeleteAlgorithmAsync()
    {
        var cache = GetCache<byte[]>(await GridConnection.ConnectAsync(_connectionString), AlgorithmsNamespace);
        await cache.RemoveAsync(MachineLearningTrainedAlgorithmInfo.GetStoreKey(_modelName, _algorithmReferenceName));
    }

    /// <summary>
    /// Stores a code-based algorithm's zip file and, as its settings, the metadata.json it holds.
    /// </summary>
    public static void AddCodeBasedAlgorithmFileAndMetadataToStore(string modelName, string connectionString, Stream algorithmFile, ILogger logger)
    {
        var zipFile = new MemoryStream();
        algorithmFile.CopyTo(zipFile);

        MachineLearningAlgorithmRetrainingSettings metadata;
        using (var zip = new ZipArchive(new MemoryStream(zipFile.ToArray()), ZipArchiveMode.Read))
        {
            var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("metadata.json", StringComparison.OrdinalIgnoreCase))
                ?? throw new ApplicationException("The algorithm file holds no metadata.json.");
            using var reader = new StreamReader(entry.Open());
            metadata = JsonConvert.DeserializeObject<MachineLearningAlgorithmRetrainingSettings>(reader.ReadToEnd());
        }

        var algorithmReferenceName = metadata?.AlgorithmReferenceName;
        if (string.IsNullOrEmpty(algorithmReferenceName))
        {
            throw new ApplicationException("The algorithm's metadata.json names no AlgorithmReferenceName.");
        }

        metadata.DigitalTwinModelName = modelName;
        metadata.TimeOfLastUpdate = DateTime.UtcNow;

        var conn = GridConnection.Connect(connectionString);
        var key = MachineLearningTrainedAlgorithmInfo.GetStoreKey(modelName, algorithmReferenceName);
        GetCache<byte[]>(conn, AlgorithmsNamespace).AddOrUpdate(key, zipFile.ToArray());
        GetSettingsCache(conn).AddOrUpdate(key, metadata);

        logger?.LogInformation($"Algorithm {algorithmReferenceName} of model {modelName} stored.");
    }

    /// <summary>
    /// Removes the algorithms, settings and retraining data of every algorithm of a model.
    /// </summary>
    public static async Task RemoveAllMlDataAndSettingsForModelAsync(string modelName, string connectionString)
    {
        var conn = await GridConnection.ConnectAsync(connectionString);

        var algorithms = GetCache<byte[]>(conn, AlgorithmsNamespace);
        foreach (var key in algorithms.QueryObjects().SelectKeys(algorithms).Where(k => k.StartsWith(modelName + "_")).ToList())
        {
            await algorithms.RemoveAsync(key);
            await RetrainingDataManager.GetDataCache(conn, key).ClearAsync();
        }

        var settings = GetSettingsCache(conn);
        foreach (var key in settings.QueryObjects().SelectKeys(settings).Where(k => k.StartsWith(modelName + "_")).ToList())
        {
            await settings.RemoveAsync(key);
            await RetrainingDataManager.GetDataCache(conn, key).ClearAsync();
        }
    }

    internal static Cache<string, T> GetCache<T>(GridConnection conn, string cacheName)
        => new CacheBuilder<string, T>(cacheName, conn).Build();

    // Serialized as the web service's settings service does (Newtonsoft.Json defaults), so both read the same objects.
    private static Cache<string, MachineLearningAlgorithmRetrainingSettings> GetSettingsCache(GridConnection conn)
        => new CacheBuilder<string, MachineLearningAlgorithmRetrainingSettings>(Constants.MachineLearningRetrainingSettingsNamespace, conn)
            .SetSerialization((settings, stream) => stream.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(settings))),
                stream => JsonConvert.DeserializeObject<MachineLearningAlgorithmRetrainingSettings>(new StreamReader(stream).ReadToEnd()))
            .Build();
}
