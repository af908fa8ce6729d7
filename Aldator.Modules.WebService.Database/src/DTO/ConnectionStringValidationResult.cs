/*
 * Pass or fail result of a connection string check; Message defaults to empty.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO
{
    public class ConnectionStringValidationResult
    {
        public bool IsValid { get; init; }

        public string Message { get; init; } = string.Empty;
    }
}
