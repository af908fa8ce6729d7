/*
 * Checks that a database configuration can be used: its server answers and its databases exist.
 */
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;

namespace Aldator.Modules.WebService.DatabaseConfiguration;

public interface IDatabaseConnectionService
{
    Task<DatabaseValidationResultInternal> ValidateAndTestConnectionAsync(ActiveCachingDBConfig configuration, CancellationToken cancellationToken = default);
}
