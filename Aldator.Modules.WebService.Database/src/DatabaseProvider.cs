/*
 * The database engines the web service can keep its application and identity databases in.
 * Configuration files and the grid record store the member names.
 */
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.Common;

public enum DatabaseProvider
{
    [Display(Name = "SQL Server")]
    SqlServer,
    [Display(Name = "PostgreSQL")]
    PostgreSQL,
    [Display(Name = "SQLite")]
    Sqlite
}
