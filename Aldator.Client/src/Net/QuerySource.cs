using System.Runtime.InteropServices;

namespace Aldator.Client.Net
{
    /// <summary>
    /// Origin of an invoke request inside <see cref="InvokeContext"/>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct QuerySource
    {
        public uint host_id;    // IPv4 address of the requesting host as a number, first octet in the high byte
    }
}
