using System;

namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Result details of a read, carried in the reply's <see cref="MessageHeader.Param3"/>.
    /// </summary>
    [Flags]
    enum Param3ReadResultFlags : uint
    {
        None = 0,
        EventNotificationsIncomplete = 0x1,
        ResultIsMmfKey = 0x2
    }
}
