/*
 * Scope values; ACDT (0x03) equals DTOnly | ACOnly combined.
 */
namespace Aldator.Modules.WebService.Api;

/// <summary>
/// Scope of the DT parameter
/// </summary>
public enum ParameterScope
{
    DTOnly = 0x01,
    ACOnly = 0x02,
    ACDT = 0x03
}
