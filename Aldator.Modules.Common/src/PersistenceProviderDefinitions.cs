/*
 * Defines display names for the supported storage back ends as string constants, and, in a nested
 * namespace, an enum selecting how a DynamoDB table is billed.
 */
namespace Aldator.Modules.Common
{
    /// <summary>
    /// Because these are const, their values are copied into calling assemblies at compile time, so
    /// changing one needs those callers rebuilt.
    /// </summary>
    public static class PersistenceProviderTypeNames
    {
        public const string Mssql = "SQL Server";
        public const string Sqlite = "SQLite";
        public const string DynamoDb = "Dynamo DB";
        public const string CosmosDb = "Cosmos DB";
        public const string AzureDigitalTwins = "Azure Digital Twins";
        public const string PostgreSQL = "PostgreSQL";
    }
}

namespace Aldator.Modules.Common.PersistenceProviderDefinitions
{
    /// <summary>Billing mode for DynamoDB tables.</summary>
    public enum DynamoDbBillingMode
    {
        /// <summary>Pay per request. Capacity scales automatically; no capacity planning required.</summary>
        OnDemand = 0,
        /// <summary>Pay for provisioned read/write throughput. Recommended for predictable, high-throughput workloads.</summary>
        Provisioned = 1,
    }

}
