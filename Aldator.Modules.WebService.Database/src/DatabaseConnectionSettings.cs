/*
 * Holds one database's connection string plus an optional protected password that the resolver
 * merges in.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration;

using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;

public sealed record DatabaseConnectionSettings
{
    public required string ConnectionString { get; init; }

    public ProtectedSecret? ProtectedPassword { get; set; }
}
