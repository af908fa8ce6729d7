/*
 * Immutable description of one database provider's capabilities, with example connection strings.
 * Every property is required, so each instance must set all of them when it is created.
 */
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.ServiceLayer.Database;

public sealed record DatabaseProviderInfo
{
    public required DatabaseProvider Provider { get; init; }

    public required string DisplayName { get; init; }

    public required bool SupportsDatabaseCreation { get; init; }

    public required bool RequiresServerCredentials { get; init; }

    public required bool SupportsDistributedDeployment { get; init; }

    public required string ConnectionStringExampleAC { get; init; }   //Active Caching Connection

    public required string ConnectionStringExampleIS { get; init; }   //Integration Service Connection
}
