/*
 * Declares an internal enum with two gateway modes, Public (0) and Private (1).
 */
namespace Aldator.Client
{
    internal enum GatewayMode
    {
        Public = 0,
        Private = 1
    }
}
