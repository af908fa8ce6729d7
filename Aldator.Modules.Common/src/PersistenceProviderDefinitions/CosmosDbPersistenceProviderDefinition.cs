namespace Aldator.Modules.Common.PersistenceProviderDefinitions;

/// <summary>
/// Information required to initialize a Cosmos DB endpoint for a module.
/// </summary>
public class CosmosDbPersistenceProviderDefinition
{
    public required string EndpointUri { get; set; }
    public required string PrimaryKey { get; set; }
    public required string TableName { get; set; } = "AldatorModuleInstances";
}
