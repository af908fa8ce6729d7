/*
 * Names of the grid namespaces and keys that modules and the web service share, so that both
 * sides read and write the same objects.
 */
using Aldator.Connectors.Common;

namespace Aldator.Modules.Common;

public static class Constants
{
    public const string AlertProviderDefinitionNamespace = "__aldator_alert_provider_definitions";
    public const string PersistenceProviderDefinitionNamespace = "__aldator_persistence_provider_definitions";
    public const string ProviderDirectoryNamespace = "__aldator_provider_directory";
    public const string PersistenceProviderDirectoryKey = "PersistenceProviders";
    public const string ModuleConfigNamespace = "__aldator_module_configs";
    public const string StatsMetadataNamespace = "__aldator_stats_metadata";
    public const string StatsMetadataKey = "StatsMetadata";
    public const string WidgetMetadataNamespace = "__aldator_widget_metadata";
    public const string WidgetModulesNamespace = "__aldator_widget_modules";
    public const string CsvPropertyInfoNamespace = "__aldator_csv_property_info";
    public const string moduleAiMetadataNamespace = "__aldator_module_ai_metadata";
    public const string DBConfigNamespace = "__aldator_db_config";
    public const string MachineLearningRetrainingSettingsNamespace = "__aldator_ml_retraining_settings";
    public static string ConnectorMetadataNamespace => ConnectorConstants.ConnectorMetadataNamespace;

    /// <summary>App ID of the "MessageRecordingPlayer" namespace (the grid's hash of that name).</summary>
    public const uint MessagePlayerAppId = 47853134;

    /// <summary>End time of a simulation that runs without limit.</summary>
    public static readonly DateTimeOffset SIM_MAXTIME_DTO = DateTimeOffset.MaxValue;
}
