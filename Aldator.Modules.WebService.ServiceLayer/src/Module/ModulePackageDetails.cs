/*
 * Summarises a module package as returned to callers: its name, status, target runtime and the
 * details of each module it holds.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Module;
using Aldator.Modules.WebService.DataLayer.EfClasses;

/// <summary>
/// Modules has no initializer, so it is null until assigned.
/// </summary>
public class ModulePackageDetails
{
    /// <summary>
    /// Name of the module package.
    /// </summary>
    public string PackageName { get; set; }

    /// <summary>
    /// Status of the module instance.
    /// </summary>
    public ModuleStatus Status { get; set; }

    /// <summary>
    /// AldaTor model revision.
    /// </summary>
    public TargetRuntime TargetRuntime { get; set; }

    /// <summary>
    /// List of the modules.
    /// </summary>
    public List<ModuleDetails> Modules { get; set; }
}
