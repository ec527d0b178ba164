/*
 * Turns integers into new byte arrays in either byte order, for callers that hold an
 * IBinaryWriter, such as BinaryBuilder. BinaryWriter exposes one instance of each writer. The two
 * writer classes have the same members and differ only in which BinaryPrimitives call fills the
 * array. Every call allocates a fresh array sized to the type, so the caller may keep or change
 * it.
 */
using System.Buffers.Binary;

namespace SmbFileSystem.BinarySupport;

public static class BinaryWriter
{
    /// <summary>
    /// Neither writer has any fields, so every caller can use these two instances.
    /// </summary>
    public static readonly IBinaryWriter BigEndian = new BigEndianWriter();
    public static readonly IBinaryWriter LittleEndian = new LittleEndianWriter();
}

public class LittleEndianWriter : IBinaryWriter
{
    public byte[] WriteUInt16(ushort value)
    {
        var bytes = new byte[sizeof(ushort)];
        // Least significant byte first, so 0x0102 becomes 02 01, and WriteUInt32(0x01020304) gives
        // 04 03 02 01.
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteUInt32(uint value)
    {
        var bytes = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteUInt64(ulong value)
    {
        var bytes = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteInt64(long value)
    {
        var bytes = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteUInt128(UInt128 value)
    {
        // UInt128 is 16 bytes wide.
        var bytes = new byte[16];
        BinaryPrimitives.WriteUInt128LittleEndian(bytes, value);
        return bytes;
    }
}

public class BigEndianWriter : IBinaryWriter
{
    public byte[] WriteUInt16(ushort value)
    {
        var bytes = new byte[sizeof(ushort)];
        // Most significant byte first, so 0x0102 becomes 01 02, and WriteUInt32(0x01020304) gives
        // 01 02 03 04.
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteUInt32(uint value)
    {
        var bytes = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteUInt64(ulong value)
    {
        var bytes = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteInt64(long value)
    {
        var bytes = new byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        return bytes;
    }

    public byte[] WriteUInt128(UInt128 value)
    {
        var bytes = new byte[16];
        BinaryPrimitives.WriteUInt128BigEndian(bytes, value);
        return bytes;
    }
}
