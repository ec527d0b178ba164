/*
 * Builds a Guid from the 16 little-endian bytes of a 128-bit value.
 */
using System.Buffers.Binary;

namespace SmbFileSystem.SmbSupport;

public static class GuidFromValue
{
    public static Guid Get(UInt128 value) =>
        new(BinarySupport.BinaryWriter.LittleEndian.WriteUInt128(value));
}
