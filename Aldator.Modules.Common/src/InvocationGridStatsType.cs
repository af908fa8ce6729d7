/*
 * Internal enum of three kinds, Module, Connector and DigitalTwin, numbered 0 to 2.
 */
namespace Aldator.Modules.Common;

internal enum InvocationGridStatsType
{
    Module,
    Connector,
    DigitalTwin
}
