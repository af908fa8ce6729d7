/*
 * String constants for persistence provider types; each value matches an entry in
 * PersistenceProviderStatics.GetAvailableProviders and a case in its switch.
 */
namespace Aldator.Modules.Common;

public static class PersistenceProviderTypeNames
{
    public const string Mssql = "SQL Server";
    public const string Sqlite = "SQLite";
    public const string DynamoDb = "Dynamo DB";
    public const string CosmosDb = "Cosmos DB";
    public const string AzureDigitalTwins = "Azure Digital Twins";
}
