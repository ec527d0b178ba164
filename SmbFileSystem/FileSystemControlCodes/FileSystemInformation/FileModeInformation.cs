/*
 * Encodes the file mode flags as one little-endian 32-bit value cast from the enum.
 */
namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

using BinarySupport;

public record FileModeInformation
{
    public required FileMode Mode { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryWriter.LittleEndian.WriteUInt32((uint)Mode);
    }
}
