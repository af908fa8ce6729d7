namespace Aldator.Modules.Common.PersistenceProviderDefinitions;

/// <summary>
/// Information required to initialize a PostgreSQL endpoint for a module.
/// </summary>
public class PostgreSQLPersistenceProviderDefinition
{
    public required string ConnectionString { get; init; }
    public bool CreateTableIfMissing { get; set; }

    public override string ToString()
    {
        return $"ConnectionString: <hidden>, " +
               $"CreateTableIfMissing: {CreateTableIfMissing}";
    }
}
