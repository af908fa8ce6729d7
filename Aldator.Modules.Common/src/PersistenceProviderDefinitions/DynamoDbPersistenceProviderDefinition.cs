namespace Aldator.Modules.Common.PersistenceProviderDefinitions;

/// <summary>
/// Information required to initialize a DynamoDB endpoint for a module.
/// </summary>

public class DynamoDbPersistenceProviderDefinition
{
    public required string TableName { get; set; } = "AldatorModuleInstances";
    public required string AwsRegion { get; set; }
    public required string AccessKeyId { get; set; }
    public required string SecretAccessKey { get; set; }
    public required DynamoDbBillingMode BillingMode { get; set; }
}
