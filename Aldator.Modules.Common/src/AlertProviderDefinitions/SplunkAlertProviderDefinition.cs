/*
 * Carries a Splunk URL and routing key, both nullable strings.
 */
namespace Aldator.Modules.Common.AlertProviderDefinitions;

public class SplunkAlertProviderDefinition
{
    public string? Url { get; set; }
    public string? RoutingKey { get; set; }
}
