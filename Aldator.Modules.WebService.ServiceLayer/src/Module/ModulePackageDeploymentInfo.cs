/*
 * Describes one module package upload: the package zip, the status to give the instance it
 * contains, and deployment settings for each module in the package. Files arrive as IFormFile
 * values, so the shape is meant for a multipart form request, and the DataMember names give the
 * field names. ModuleDeploymentInfo holds per-module settings: an instance list file, backing
 * store and write-behind timing, provider names, an optional ML model file, and the retraining
 * thresholds. Interval units come from the property names: seconds for write-behind, minutes for
 * retraining.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Module;

using Microsoft.AspNetCore.Http;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using System.Runtime.Serialization;

/// <summary>
/// Under DataContract serialization only members marked DataMember are written, under the
/// camel-case names given. Modules starts as an empty list, so a package with no module entries
/// gives an empty list rather than null. In ModuleDeploymentInfo, the two provider names default to
/// an empty string, and the int settings default to 0 when omitted. BackingStorePolicy is a bare
/// int, so no set of allowed values is enforced here.
/// </summary>
[DataContract]
public class ModulePackageDeploymentInfo
{
    /// <summary>
    /// The zip package file
    /// </summary>
    [DataMember(Name = "packageFile")]
    public IFormFile PackageFile { get; set; }

    /// <summary>
    /// The status of the module instance contained in the module package.
    /// </summary>
    [DataMember(Name = "status")]
    public ModuleStatus Status { get; set; }

    /// <summary>
    /// List of modules contained in the module package.
    /// </summary>
    [DataMember(Name = "modules")]
    public List<ModuleDeploymentInfo> Modules { get; set; } = new List<ModuleDeploymentInfo>();
}

/// <summary>
/// Represents a module deployment to be created in AldaTor StateServer
/// </summary>
[DataContract]
public class ModuleDeploymentInfo
{
    /// <summary>
    /// Gets or sets the module name.
    /// </summary>
    [DataMember(Name = "moduleName")]
    public string ModuleName { get; set; }

    /// <summary>
    /// Gets or sets the InstanceList file name.
    /// </summary>
    [DataMember(Name = "instanceListFile")]
    public IFormFile InstanceListFile { get; set; }

    /// <summary>
    /// Gets or sets the backing store policy.
    /// </summary>
    [DataMember(Name = "backingStorePolicy")]
    public int BackingStorePolicy { get; set; }

    /// <summary>
    /// Gets or sets the write behind interval.
    /// </summary>
    [DataMember(Name = "writeBehindIntervalSeconds")]
    public int WriteBehindIntervalSeconds { get; set; }

    /// <summary>
    /// Gets or sets the persistence provider name.
    /// </summary>
    [DataMember(Name = "persistenceProviderName")]
    public string PersistenceProviderName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the alert provider name.
    /// </summary>
    [DataMember(Name = "alertProviderName")]
    public string AlertProviderName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the ML model file
    /// </summary>
    [DataMember(Name = "machineLearningFile")]
    public IFormFile MachineLearningFile { get; set; }

    /// <summary>
    ///  Gets or set the auto retraining level, with 0 = 'no auto retraining' or 'off' by default.
    /// </summary>
    [DataMember(Name = "automaticRetrainingLevel")]
    public int AutomaticRetrainingLevel { get; set; }

    /// <summary>
    /// Gets or sets the minimum number of data points to collect, for performing auto retraining.
    /// </summary>
    [DataMember(Name = "minimumNumberOfDataPointsForRetraining")]
    public int MinimumNumberOfDataPointsForRetraining { get; set; }

    /// <summary>
    /// Gets or sets the minimum time interval of how recently the collected data points are accumulated during the sliding window, for performing auto retraining.
    /// </summary>
    [DataMember(Name = "minimumRetrainingIntervalMinutes")]
    public int MinimumRetrainingIntervalMinutes { get; set; }
}
