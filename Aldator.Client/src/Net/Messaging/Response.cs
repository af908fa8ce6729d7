/*
 * Shared base for reply types: gateway version, error code and data length.
 */
namespace Aldator.Client.Net.Messaging
{
    internal abstract class Response
    {
        public uint GatewayVersion { get; set; }

        public ErrorCode ErrorCode { get; set; }

        public uint DataLength { get; set; }
    }
}
