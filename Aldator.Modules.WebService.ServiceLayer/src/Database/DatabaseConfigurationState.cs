/*
 * Plain data holder that pairs the selected database provider with a local configuration status
 * value. Nothing in it checks or changes either field.
 */
using Aldator.Modules.Common;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    // ===========================================================================
    #region DatabaseConfigurationState
    public class DatabaseConfigurationState
    {
        public DatabaseProvider Provider { get; set; }
        public LocalDatabaseConfigurationStatusEnum Status { get; set; }
    }
    #endregion
    // ===========================================================================
}
