/*
 * String constants for alert provider types, matching the names
 * AlertProviderStatics.GetAvailableProviders returns.
 */
namespace Aldator.Modules.Common;

public static class AlertProviderTypeNames
{
    public const string Slack = "Slack";
    public const string Splunk = "Splunk On-Call";
    public const string PagerDuty = "PagerDuty";
}
