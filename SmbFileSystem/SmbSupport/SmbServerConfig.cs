/*
 * Fixes a server Guid and a FILETIME-style start time once, at construction. A singleton
 * registration keeps both values stable for the container's lifetime.
 */
using System.Buffers.Binary;
using DateTimeSupport;

namespace SmbFileSystem.SmbSupport;

public class SmbServerConfig
{
    public SmbServerConfig(ITimeSource timeSource)
    {
        Guid = System.Guid.NewGuid();
        StartTime = timeSource.Now().ToFileTimeUlong();
    }

    public Guid Guid { get; }
    public ulong StartTime { get; }
    private static UInt128 RandomUInt128()
    {
        var bytes = new byte[16];
        Random.Shared.NextBytes(bytes);
        return BinaryPrimitives.ReadUInt128LittleEndian(bytes);
    }
}
