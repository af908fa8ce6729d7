/*
 * Turns stored connection settings into a connection string the provider's client can open.
 */
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.DatabaseConfiguration;

public interface IDatabaseConnectionStringResolver
{
    string Resolve(DatabaseProvider provider, DatabaseConnectionSettings settings);
}
