/*
 * One host's statistics for a module or connector over one reporting cycle, as MetricsManager
 * writes them to the grid: seven little-endian fields in constructor order.
 */
namespace Aldator.Modules.Common;

public class IgWorkerStats
{
    public IgWorkerStats(uint intervalSeconds, uint messageCount, uint messageBytes, uint status,
        uint digitalTwinInstances, uint activeInstances, ulong digitalTwinMemoryBytes)
    {
        IntervalSeconds = intervalSeconds;
        MessageCount = messageCount;
        MessageBytes = messageBytes;
        Status = status;
        DigitalTwinInstances = digitalTwinInstances;
        ActiveInstances = activeInstances;
        DigitalTwinMemoryBytes = digitalTwinMemoryBytes;
    }

    public uint IntervalSeconds { get; }
    public uint MessageCount { get; }
    public uint MessageBytes { get; }
    /// <summary>1 for a regular cycle, 2 for an IG failure.</summary>
    public uint Status { get; }
    public uint DigitalTwinInstances { get; }
    public uint ActiveInstances { get; }
    public ulong DigitalTwinMemoryBytes { get; }

    public static void Serialize(IgWorkerStats stats, Stream stream)
    {
        using (var bw = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            bw.Write(stats.IntervalSeconds);
            bw.Write(stats.MessageCount);
            bw.Write(stats.MessageBytes);
            bw.Write(stats.Status);
            bw.Write(stats.DigitalTwinInstances);
            bw.Write(stats.ActiveInstances);
            bw.Write(stats.DigitalTwinMemoryBytes);
        }
    }

    public static IgWorkerStats Deserialize(Stream stream)
    {
        using (var br = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            return new IgWorkerStats(br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(),
                br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt64());
        }
    }
}
