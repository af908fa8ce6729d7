/*
 * A database configuration as clients send and receive it: provider, state and both databases'
 * settings.
 */
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public sealed class DBConfiguration
{
    public DatabaseProvider Provider { get; set; }

    public DatabaseConfigurationStatus State { get; set; }

    public DatabaseConnectionSettings ACDatabase { get; set; }

    public DatabaseConnectionSettings ISDatabase { get; set; }
}
