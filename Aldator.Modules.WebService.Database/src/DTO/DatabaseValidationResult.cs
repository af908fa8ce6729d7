/*
 * Validation outcome for one provider that keeps a valid connection string apart from a valid
 * overall configuration; Errors defaults to empty.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

using Aldator.Modules.Common;

public sealed class DatabaseValidationResult
{
    public DatabaseProvider Provider { get; init; }

    public bool IsConfigurationValid { get; init; }

    public bool IsConnectionStringValid { get; init; }

    public string? Message { get; init; }

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
