namespace SmbFileSystem.BinarySupport;

/// <summary>
/// Each method returns the encoded bytes of one value. The byte order is set by the implementation.
/// </summary>
public interface IBinaryWriter
{
    byte[] WriteUInt16(ushort value);
    byte[] WriteUInt32(uint value);
    byte[] WriteUInt64(ulong value);
    byte[] WriteInt64(long value);
    byte[] WriteUInt128(UInt128 value);
}
