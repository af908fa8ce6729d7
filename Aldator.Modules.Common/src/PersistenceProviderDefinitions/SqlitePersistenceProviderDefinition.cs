namespace Aldator.Modules.Common.PersistenceProviderDefinitions;

/// <summary>
/// Information required to initialize a Sqlite endpoint for a module.
/// </summary>
public class SqlitePersistenceProviderDefinition
{
    public required string ConnectionString { get; init; }
    public bool CreateTableIfMissing { get; set; }

    public override string ToString()
    {
        return $"ConnectionString: {ConnectionString}, " +
               $"CreateTableIfMissing: {CreateTableIfMissing}";
    }
}
