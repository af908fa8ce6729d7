/*
 * Validation outcome inside the service: the success flag plus the fields of
 * DatabaseValidationResult.
 */
using Aldator.Modules.Common;

namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public sealed class DatabaseValidationResultInternal : DatabaseOperationResult
{
    public DatabaseProvider Provider { get; init; }

    public bool IsConnectionStringValid { get; init; }

    public bool IsConfigurationValid { get; init; }
}
