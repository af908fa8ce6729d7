/*
 * Stand-in for the maker's machine learning library (Aldator.Modules.MachineLearning): the data
 * points gathered to retrain an algorithm, kept in the grid namespace
 * "__aldator_ml_retraining_data_" + MachineLearningTrainedAlgorithmInfo.GetStoreKey(model, algorithm),
 * one flat JSON object (column name -> value) per data point.
 */
using System.Text;
using System.Text.Json;
using Aldator.Client;
using Aldator.Modules.Common;
using Microsoft.Extensions.Logging;

namespace Aldator.Modules.MachineLearning;

public class RetrainingDataManager
{
    private readonly string _connectionString;
    private readonly ILogger _logger;

    public RetrainingDataManager(string connectionString, ILogger logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    public async Task<int> GetDatapointsCountAsync(string modelName, string algorithmReferenceName)
        => (int)await (await GetDataCacheAsync(modelName, algorithmReferenceName)).QueryObjectCountAsync();

    public async Task ClearDataAsync(string modelName, string algorithmReferenceName)
        => await (await GetDataCacheAsync(modelName, algorithmReferenceName)).ClearAsync();

    /// <summary>
    /// The data points as CSV: a header of every column, then one line per point.
    /// </summary>
    internal async Task<string> GetDataAsCsvAsync(string modelName, string algorithmReferenceName)
    {
        var points = (await GetDataCacheAsync(modelName, algorithmReferenceName)).QueryObjects().ToList();
        if (points.Count == 0)
        {
            return string.Empty;
        }

        var columns = points.SelectMany(p => p.Keys).Distinct().ToList();
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(",", columns.Select(Escape)));
        foreach (var point in points)
        {
            csv.AppendLine(string.Join(",", columns.Select(c => !point.TryGetValue(c, out var value) ? string.Empty
                : Escape(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()))));
        }

        return csv.ToString();
    }

    internal static Cache<string, Dictionary<string, JsonElement>> GetDataCache(GridConnection conn, string storeKey)
        => new CacheBuilder<string, Dictionary<string, JsonElement>>("__aldator_ml_retraining_data_" + storeKey, conn).UseJsonSerialization().Build();

    private async Task<Cache<string, Dictionary<string, JsonElement>>> GetDataCacheAsync(string modelName, string algorithmReferenceName)
        => GetDataCache(await GridConnection.ConnectAsync(_connectionString), MachineLearningTrainedAlgorithmInfo.GetStoreKey(modelName, algorithmReferenceName));

    private static string Escape(string value)
        => value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
