/*
 * Declares an internal enum of three parameter scopes, implicitly numbered 0, 1, 2 in order.
 */
namespace Aldator.Client
{
#pragma warning disable CS1591 // intentionally undocumented
    internal enum ParameterScope
    {
        Local, ThreadLocal, Shared
    }
#pragma warning restore
}
