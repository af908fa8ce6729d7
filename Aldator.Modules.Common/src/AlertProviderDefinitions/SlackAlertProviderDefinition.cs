/*
 * Carries a Slack URL as a nullable, settable string.
 */
namespace Aldator.Modules.Common.AlertProviderDefinitions;

public class SlackAlertProviderDefinition
{
    public string? Url { get; set; }
}
