/*
 * Carries a PagerDuty integration key as a nullable, settable string.
 */
namespace Aldator.Modules.Common.AlertProviderDefinitions;

public class PagerDutyAlertProviderDefinition
{
    public string? IntegrationKey { get; set; }
}
