namespace Aldator.Modules.Common.PersistenceProviderDefinitions;

public static class PersistenceProviderStatics
{
    /// <summary>
    /// Parameters required on the SQLite/SQL Server database the Common module uses to persist model instances.
    /// </summary>
    public static ProviderParameter SqlConnectionStringParameter { get; } = new ProviderParameter()
    {
        Name = "SQL database connection string",
        Type = "text",
        Required = true,
        Description = "The connection string used to access a SQL database (SQLite or SQL Server)."
    };

    /// <summary>
    /// Parameters required on the SQLite/SQL Server database the Common module uses to persist model instances.
    /// </summary>
    public static ProviderParameter CreateTableIfMissingParameter { get; } = new ProviderParameter()
    {
        Name = "Create table if missing",
        Type = "boolean",
        Required = true,
        Description = "If set to true, a table will be created to persist objects."
    };

    /// <summary>
    /// Parameters required on the DynamoDB database the Common module uses to persist model instances.
    /// </summary>
    public static ProviderParameter DynamoDbAwsRegionParameter { get; } = new ProviderParameter()
    {
        Name = "AWS region for the DynamoDB table.",
        Type = "text",
        Required = true,
        Description = "The AWS region where the DynamoDB table will be hosted."
    };

    public static ProviderParameter DynamoDbAwsAccessKeyParameter { get; } = new ProviderParameter()
    {
        Name = "AWS access key Id",
        Type = "text",
        Required = true,
        Description = "The AWS access key Id of the account to use to do operations on the DynamoDB table."
    };

    public static ProviderParameter DynamoDbAwsSecretKeyParameter { get; } = new ProviderParameter()
    {
        Name = "AWS secret key",
        Type = "text",
        Required = true,
        Description = "The secret key for the AWS access key Id of the account to use to do operations on the DynamoDB table."
    };

    public static ProviderParameter DynamoDbBillingModeParameter { get; } = new ProviderParameter()
    {
        Name = "Billing mode",
        Type = "integer",
        Required = true,
        Description = "Controls how you are charged for read and write throughput and how you manage capacity."
    };

    public static ProviderParameter TableNameParameter { get; } = new ProviderParameter()
    {
        Name = "Table name",
        Type = "text",
        Required = true,
        Description = "The name of the table in which objects will be persisted."
    };

    /// <summary>
    /// Parameters required on the CosmosDB database the Common module uses to persist model instances.
    /// </summary>
    public static ProviderParameter CosmosDbEndpointUriParameter { get; } = new ProviderParameter()
    {
        Name = "Cosmos DB endpoint URI",
        Type = "text",
        Required = true,
        Description = "The URI to the Azure Cosmos DB endpoint where the objects will be persisted."
    };

    public static ProviderParameter CosmosDbPrimaryKeyParameter { get; } = new ProviderParameter()
    {
        Name = "Primary key",
        Type = "text",
        Required = true,
        Description = "The primary key of the account to use to do operations on the CosmosDB table."
    };

    /// <summary>
    /// Parameters required on the ADT database the Common module uses to persist model instances.
    /// </summary>
    public static ProviderParameter ADTEndpointUriParameter { get; } = new ProviderParameter()
    {
        Name = "ADT service Url",
        Type = "text",
        Required = true,
        Description = "The Azure digital twins service instance URI to connect to."
    };

    public static ProviderParameter ADTTenantIdParameter { get; } = new ProviderParameter()
    {
        Name = "Azure Tenant Id",
        Type = "text",
        Required = true,
        Description = "The Azure Active Directory tenant (directory) Id."
    };

    public static ProviderParameter ADTClientIdParameter { get; } = new ProviderParameter()
    {
        Name = "Client Id",
        Type = "text",
        Required = true,
        Description = "The client (application) Id."
    };

    public static ProviderParameter ADTClientSecretParameter { get; } = new ProviderParameter()
    {
        Name = "Client Secret",
        Type = "text",
        Required = true,
        Description = "A client secret that was generated for the App Registration used to authenticate the client."
    };

    public static ProviderParameter ADTPersistenceIntervalSecondsParameter { get; } = new ProviderParameter()
    {
        Name = "Update Interval (sec)",
        Type = "text",
        Required = true,
        Description = "A minimum time interval for each twin instance to be persisted in the Azure Digital Twin service."
    };

    /// <summary>
    /// Avoid need for enumeration usage and conversion with WebUI.
    /// </summary>
    /// Can be used to create UI for selecting specific provider type.
    public static bool IsPersistenceProvider(string type)
    {
        return GetAvailableProviders().Any(p => string.Compare(p, type, StringComparison.OrdinalIgnoreCase) == 0);
    }

    public static IEnumerable<string> GetAvailableProviders()
    {
        return new List<string>()
        {
            "SQL Server",
            "SQLite",
            "Cosmos DB",
            "Dynamo DB",
            "Azure Digital Twins"
        };
    }

    public static List<ProviderParameter> GetProviderParameters(string providerType)
    {
        // This function provides the GUI with the input fields required for the specific provider type.
        // The Name, Description, and Type fields are used in the GUI.
        var class_parms = new List<ProviderParameter>();

        switch (GetAvailableProviders().FirstOrDefault(p => string.Compare(p, providerType, StringComparison.OrdinalIgnoreCase) == 0))
        {
            case "SQL Server":
            case "SQLite": // The parameter required is common to both mssql and sqlite.
                class_parms.Add(SqlConnectionStringParameter);
                class_parms.Add(CreateTableIfMissingParameter);
                break;

            case "Dynamo DB":
                class_parms.Add(DynamoDbAwsRegionParameter);
                class_parms.Add(DynamoDbAwsAccessKeyParameter);
                class_parms.Add(DynamoDbAwsSecretKeyParameter);
                class_parms.Add(TableNameParameter);
                break;

            case "Cosmos DB":
                class_parms.Add(CosmosDbEndpointUriParameter);
                class_parms.Add(CosmosDbPrimaryKeyParameter);
                class_parms.Add(TableNameParameter);
                break;

            case "Azure Digital Twins":
                class_parms.Add(ADTEndpointUriParameter);
                class_parms.Add(ADTTenantIdParameter);
                class_parms.Add(ADTClientIdParameter);
                class_parms.Add(ADTClientSecretParameter);
                class_parms.Add(ADTPersistenceIntervalSecondsParameter);
                break;

            default:
                break;
        }
        return class_parms;
    }
}
