/*
 * Base result with a success flag, a message and an error list that defaults to empty.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public class DatabaseOperationResult
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
