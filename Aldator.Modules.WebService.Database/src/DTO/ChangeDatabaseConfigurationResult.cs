/*
 * Result of a configuration change, saying whether a restart is needed; Errors defaults to empty,
 * not null.
 */
namespace Aldator.Modules.WebService.DatabaseConfiguration.DTO;

public sealed record ChangeDatabaseConfigurationResult
{
    public bool RestartRequired { get; set; }

    public string? Message { get; set; }

    public IReadOnlyList<string> Errors { get; set; } = Array.Empty<string>();
}
