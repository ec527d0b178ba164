/*
 * Serialises standard file information into a fixed 24-byte little-endian block: two 8-byte sizes,
 * a 4-byte link count, two one-byte flags and two zero bytes.
 */
using SmbFileSystem.BinarySupport;
using System;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileStandardInformation
{
    public required ulong AllocationSize { get; init; }
    public required ulong EndOfFile { get; init; }
    public required uint NumberOfLinks { get; init; }
    public required bool DeletePending { get; init; }
    public required bool Directory { get; init; }

    /// <inheritdoc cref="IFileSystemInformation.ToBytes"/>
    public ReadOnlyMemory<byte> ToBytes()
    {
        // Fields are appended in wire order. Each flag becomes 1 or 0, and the two padding bytes
        // bring the 22 bytes of fields to 24.
        return BinaryBuilder.LittleEndian()
            .Append64Bits(AllocationSize)
            .Append64Bits(EndOfFile)
            .Append32Bits(NumberOfLinks)
            .AppendByte(DeletePending)
            .AppendByte(Directory)
            .AppendPadding(2)
            .Build();
    }
}
