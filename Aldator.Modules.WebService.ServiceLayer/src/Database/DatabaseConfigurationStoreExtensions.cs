/*
 * Turns the store's in-memory status into yes/no checks and HTTP results for controllers. All
 * three methods read only LocalDatabaseConfigurationStatus.Status, and they dereference the
 * property with the null-forgiving operator, so it must be set before they are called. Statuses
 * not named here, such as Configured, count as configured and map to an empty 200.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Aldator.Modules.WebService.ServiceLayer.Database;

public static class DatabaseConfigurationStoreExtensions
{
    public static bool IsDatabaseConfigured(this IDatabaseConfigurationStore dbConfig)
    {
        // Returns false for RefusedToSwitch, ChangeInProgress and Missing. Every other status
        // counts as configured, EncryptionKeyUnavailable included.
        if (dbConfig.LocalDatabaseConfigurationStatus!.Status == LocalDatabaseConfigurationStatusEnum.RefusedToSwitch
            || dbConfig.LocalDatabaseConfigurationStatus!.Status == LocalDatabaseConfigurationStatusEnum.ChangeInProgress
            || dbConfig.LocalDatabaseConfigurationStatus!.Status == LocalDatabaseConfigurationStatusEnum.Missing)
        {
            return false;
        }
        return true;
    }

    public static bool IsDatabaseConfigurationInRecoveryMode(this IDatabaseConfigurationStore dbConfig)
    {
        // Only EncryptionKeyUnavailable means recovery mode, and IsDatabaseConfigured still
        // returns true for it.
        if (dbConfig.LocalDatabaseConfigurationStatus!.Status == LocalDatabaseConfigurationStatusEnum.EncryptionKeyUnavailable)
        {
            return true;
        }
        return false;
    }

    public static IActionResult DatabaseConfigurationStatus(this IDatabaseConfigurationStore dbConfig)
    {
        // Three statuses map to a 500 with a message. EncryptionKeyUnavailable maps to a 200 that
        // carries explanatory text, and every other status maps to an empty 200.
        switch (dbConfig.LocalDatabaseConfigurationStatus!.Status)
        {
            case LocalDatabaseConfigurationStatusEnum.RefusedToSwitch:
                return new ObjectResult("A SQLite database configuration was detected, but the database is not located on the current server. Only a single Active Caching web server can be used with a SQLite database provider.") { StatusCode = StatusCodes.Status500InternalServerError };
            case LocalDatabaseConfigurationStatusEnum.Missing:
                // Names the settings file for the current OS, so the text matches the file this
                // machine actually reads.
                return new ObjectResult(
                        $"The database configuration is missing. " +
                        (OperatingSystem.IsWindows()
                            ? "Please check whether the DatabaseConfiguration section is present in the appsettings.windows.json file."
                            : "Please check whether the DatabaseConfiguration section is present in the appsettings.linux.json file."))
                    { StatusCode = StatusCodes.Status500InternalServerError };
            case LocalDatabaseConfigurationStatusEnum.EncryptionKeyUnavailable:
                return new OkObjectResult("The database connection string cannot be retrieved. The management UI has reverted to the default SQLite database. Please re-enter your database connection string.");
            case LocalDatabaseConfigurationStatusEnum.ChangeInProgress:
                return new ObjectResult("Database configuration change is in progress. Please try again in 30 seconds.") { StatusCode = StatusCodes.Status500InternalServerError };
            default:
                return new OkResult();
        }
    }
}
