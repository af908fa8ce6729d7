/*
 * Turns the local database configuration status into either a yes/no answer or an HTTP result.
 * Both methods read the same LocalDatabaseConfigurationStatus.Status and fail only on
 * RefusedToSwitch or Missing. Every other status counts as configured and gives 200, so keep the
 * two checks in step when statuses change.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Aldator.Modules.WebService.DatabaseConfiguration;

namespace Aldator.Modules.WebService.ServiceLayer.Database;

public static class DatabaseConfigurationStoreExtentions
{
    public static bool IsDatabaseConfigured(this IDatabaseConfigurationStore dbConfig)
    {
        if (dbConfig.LocalDatabaseConfigurationStatus.Status == LocalDatabaseConfigurationStatusEnum.RefusedToSwitch || 
            dbConfig.LocalDatabaseConfigurationStatus.Status == LocalDatabaseConfigurationStatusEnum.Missing)
        {
            return false;
        }

        return true;
    }

    public static IActionResult DatabaseConfigurationStatus(this IDatabaseConfigurationStore dbConfig)
    {
        // The status is read once, so both checks below test the same value.
        LocalDatabaseConfigurationStatusEnum s = dbConfig.LocalDatabaseConfigurationStatus.Status;

        if (s == LocalDatabaseConfigurationStatusEnum.RefusedToSwitch)
        {
            // This returns 500 with a plain text explanation instead of a bare status.
            return new ObjectResult("A SQLite database configuration was detected, but the database is not located on the current server. Only a single Active Caching web server can be used with a SQLite database provider.")
                {StatusCode = StatusCodes.Status500InternalServerError};
        }

        if (s == LocalDatabaseConfigurationStatusEnum.Missing)
        {
            return new ObjectResult("The database configuration is missing. " +
                (OperatingSystem.IsWindows() ? "Please check whether the DatabaseConfiguration section is present in the appsettings.windows.json file." : "Please check whether the DatabaseConfiguration section is present in the appsettings.linux.json file."))
                { StatusCode = StatusCodes.Status500InternalServerError };
        }

        // OkResult is a 200 response with an empty body.
        return new OkResult();
    }
}
