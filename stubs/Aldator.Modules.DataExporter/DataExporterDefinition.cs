/*
 * Stand-in for the maker's data exporter library (Aldator.Modules.DataExporter): the definition of
 * an exporter type and of its parameters, as the web service lists and checks them.
 */
namespace Aldator.Modules.DataExporter;

/// <summary>
/// An exporter type and the parameters it takes.
/// </summary>
public class DataExporterDefinition
{
    public string Name { get; set; }

    public List<DataExporterParameterDetails> ParameterDetails { get; set; } = new();
}

/// <summary>
/// One parameter of an exporter type.
/// </summary>
public class DataExporterParameterDetails
{
    public string Name { get; set; }

    public string Type { get; set; }

    public bool Required { get; set; }

    public string Description { get; set; }
}
