/*
 * Stand-in for the maker's data exporter client (Aldator.Modules.DataExporter.Client). It offers
 * one exporter type, CSV, and starts and stops an exporter by keeping its control object in the
 * grid namespace "__aldator_data_exporters" (key = exporter name): started = the object is there.
 * The worker that would write the exported data is not part of this stand-in.
 */
using Aldator.Client;

namespace Aldator.Modules.DataExporter.Client;

/// <summary>
/// Lists the exporter types and starts and stops exporters in the grid.
/// </summary>
public static class DataExporterManager
{
    private const string ExportersNamespace = "__aldator_data_exporters";

    private static readonly List<DataExporterDefinition> s_definitions = new()
    {
        new DataExporterDefinition
        {
            Name = "CSV",
            ParameterDetails = new()
            {
                new DataExporterParameterDetails { Name = "appName", Type = "string", Required = true, Description = "The name of the application whose data is exported." },
                new DataExporterParameterDetails { Name = "destination", Type = "string", Required = true, Description = "The path of the CSV file to write." }
            }
        }
    };

    /// <summary>
    /// The exporter types this library can run.
    /// </summary>
    public static IEnumerable<DataExporterDefinition> GetDataExporterDefinitions() => s_definitions;

    /// <summary>
    /// Starts the named exporter of the given type with its parameters.
    /// </summary>
    public static async Task StartExporterAsync(GridConnection conn, string exporterName, string exporterType, Dictionary<string, string> parameters)
    {
        if (!s_definitions.Any(d => d.Name == exporterType))
        {
            throw new ArgumentException("Unsupported exporter type: " + exporterType);
        }

        var control = new ExporterControl { Name = exporterName, Type = exporterType, Parameters = parameters, StartTime = DateTimeOffset.UtcNow };
        await GetCache(conn).AddOrUpdateAsync(exporterName, control);
    }

    /// <summary>
    /// Stops the named exporter; stopping one that is not running does nothing.
    /// </summary>
    public static async Task StopExporterAsync(GridConnection conn, string exporterName)
    {
        await GetCache(conn).RemoveAsync(exporterName);
    }

    private static Cache<string, ExporterControl> GetCache(GridConnection conn)
        => new CacheBuilder<string, ExporterControl>(ExportersNamespace, conn).UseJsonSerialization().Build();

    /// <summary>
    /// The control object of a running exporter.
    /// </summary>
    public class ExporterControl
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public Dictionary<string, string> Parameters { get; set; }

        public DateTimeOffset StartTime { get; set; }
    }
}
