/*
 * Encodes the current byte offset within a file as one eight-byte little-endian value.
 */
namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

using BinarySupport;

public record FilePositionInformation
{
    public required ulong CurrentByteOffset { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryWriter.LittleEndian.WriteUInt64(CurrentByteOffset);
    }
}
