/*
 * Encodes a file's internal identifier by writing its 64-bit Value as eight little-endian bytes.
 */
namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

using BinarySupport;

public record FileInternalInformation : IFileSystemInformation
{
    public required FileId FileId { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryWriter.LittleEndian.WriteUInt64(FileId.Value);
    }
}
