/*
 * Outcome of a connection test, with separate flags for reaching the server and for each of the AC
 * and IS databases; Errors defaults to empty.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO
{
    public sealed record DatabaseConnectionTestResult
    {
        public required bool Success { get; init; }

        public bool DatabaseConnectionSucceeded { get; init; }

        public bool ACDatabaseExists { get; set; }

        public bool ISDatabaseExists { get; set; }

        public string? Message { get; init; }

        public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    }
}
