namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// Key bytes that, with an invocation grid's ID as app ID, name the grid's descriptor object
    /// and its workers' event registrations.
    /// </summary>
    internal static class IgWorkerType
    {
        internal static readonly byte[] BootstrappedDelegates = CreateKey(1);

        private static byte[] CreateKey(byte workerType)
        {
            var key = new byte[Net.ObjectKey.KeyLength];
            key[0] = workerType;
            return key;
        }
    }
}

namespace Aldator.Client.Net
{
    /// <summary>
    /// Category of the events a StartEventRequest asks for.
    /// </summary>
    internal enum EventCategory : uint
    {
        Normal = 0
    }

    /// <summary>
    /// App ID space of grid-wide application objects.
    /// </summary>
    internal static class ObjectType
    {
        internal const uint ApplicationObject = 0x50000000u;
    }

    /// <summary>
    /// Language of the client an application object belongs to (first key byte).
    /// </summary>
    internal enum ApplicationObjectType : byte
    {
        CSharp = 1
    }
}
