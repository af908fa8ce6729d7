namespace Aldator.Modules.Common.AlertProviderDefinitions;

public static class AlertProviderStatics
{
    // Alert provider parameters.

    public static ProviderParameter SlackUrlParameter { get; } = new ProviderParameter()
    {
        Name = "Slack webhook URL",
        Type = "text",
        Required = true,
        Description = "The URL you defined in Slack when creating an incoming webhook."
    };

    public static ProviderParameter SplunkUrlParameter { get; } = new ProviderParameter()
    {
        Name = "Splunk integration URL",
        Type = "text",
        Required = true,
        Description = "The URL defined in the Splunk REST integration configuration."
    };

    public static ProviderParameter SplunkRoutingKeyParameter { get; } = new ProviderParameter()
    {
        Name = "Routing key",
        Type = "text",
        Required = false,
        Description = "If provided, the key is used to route alerts to a specific subgroup or escalation policy."
    };

    public static ProviderParameter PagerDutyIntegrationKeyParameter { get; } = new ProviderParameter()
    {
        Name = "Integration key",
        Type = "text",
        Required = true,
        Description = "The integration key is specific to the PagerDuty service to which alerts are to be sent."
    };

    /// <summary>
    /// Avoid need for enumeration usage and conversion with WebUI.
    /// </summary>
    /// Can be used to create UI for selecting specific provider type.
    public static bool IsAlertProvider(string type)
    {
        return GetAvailableProviders().Any(p => string.Compare(p, type, StringComparison.OrdinalIgnoreCase) == 0);
    }

    public static IEnumerable<string> GetAvailableProviders()
    {
        return new List<string>()
        {
            "Slack",
            "Splunk On-Call",
            "PagerDuty"
        };
    }

    public static List<ProviderParameter> GetProviderParameters(string providerType)
    {
        // This function provides the GUI with the input fields required for the specific provider type.
        // The Name, Description, and Type fields are used in the GUI.
        var class_parms = new List<ProviderParameter>();

        switch (GetAvailableProviders().FirstOrDefault(p => string.Compare(p, providerType, StringComparison.OrdinalIgnoreCase) == 0))
        {
            case "Slack":
                class_parms.Add(SlackUrlParameter);
                break;

            case "PagerDuty":
                class_parms.Add(PagerDutyIntegrationKeyParameter);
                break;

            case "Splunk On-Call":
                class_parms.Add(SplunkUrlParameter);
                class_parms.Add(SplunkRoutingKeyParameter);
                break;

            default:
                break;
        }
        return class_parms;
    }
}
