namespace Aldator.Modules.Common.PersistenceProviderDefinitions;

/// <summary>
/// Information required to initialize an ADT service endpoint for a module.
/// </summary>

public class AzureDigitalTwinsPersistenceProviderDefinition
{
    public required Uri EndpointUrl { get; set; }
    public required string TenantId { get; set; }
    public required string ClientId { get; set; }
    public required string ClientSecret { get; set; }
    public required int PersistenceIntervalMilliseconds { get; set; }
}
