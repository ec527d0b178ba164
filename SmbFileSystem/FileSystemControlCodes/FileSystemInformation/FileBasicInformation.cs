/*
 * Converts a file's four 64-bit timestamps and its attribute flags to and from a fixed
 * little-endian layout, with a zero timestamp standing for an absent value in both directions.
 */
using System;
using System.Buffers.Binary;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileBasicInformation : IFileSystemInformation
{
    public ulong? CreationTime { get; init; }
    public ulong? LastAccessTime { get; init; }
    public ulong? LastWriteTime { get; init; }
    public ulong? ChangeTime { get; init; }
    public required FileAttributes FileAttributes { get; init; }

    /// <summary>
    /// Each timestamp takes 8 bytes, with null written as 0, then come 4 attribute bytes and 4
    /// padding bytes, 40 bytes in all.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder
            .LittleEndian()
            .Append64Bits(CreationTime ?? 0UL)
            .Append64Bits(LastAccessTime ?? 0UL)
            .Append64Bits(LastWriteTime ?? 0UL)
            .Append64Bits(ChangeTime ?? 0UL)
            .Append32Bits((UInt32)FileAttributes)
            .AppendPadding(4)
            .Build();

    /// <summary>
    /// Reads at offsets 0, 8, 16, 24 and 32, so the span needs at least 36 bytes, and shorter input
    /// makes BinaryPrimitives throw.
    /// </summary>
    public static FileBasicInformation Parse(ReadOnlySpan<Byte> bytes) =>
        new()
        {
            CreationTime = TryReadTimestamp(bytes),
            LastAccessTime = TryReadTimestamp(bytes[8..]),
            LastWriteTime = TryReadTimestamp(bytes[16..]),
            ChangeTime = TryReadTimestamp(bytes[24..]),
            FileAttributes = (FileAttributes)BinaryPrimitives.ReadUInt32LittleEndian(bytes[32..])
        };

    private static ulong? TryReadTimestamp(ReadOnlySpan<byte> bytes)
    {
        var timestamp = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        // Mapping 0 back to null keeps unset timestamps unset through ToBytes followed by Parse.
        return timestamp == 0 ? null : timestamp;
    }
}
