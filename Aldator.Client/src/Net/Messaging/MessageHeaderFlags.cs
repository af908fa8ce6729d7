using System;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Request options carried in <see cref="MessageHeader.MessageFlags"/>.
    /// </summary>
    [Flags]
    enum MessageHeaderFlags : uint
    {
        None = 0,
        LocalClient = 0x1,              // the client runs on the gateway's host
        IsAuxiliaryEventHandler = 0x2   // an extra event connection of a client already handling the app's events
    }
}
