/*
 * Converts one end-of-file value to and from 8 little-endian bytes.
 */
using System;
using System.Buffers.Binary;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileEndOfFileInformation : IFileSystemInformation
{
    public required UInt64 EndOfFile { get; init; }

    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryWriter.LittleEndian.WriteUInt64(EndOfFile);

    /// <summary>
    /// Reads only the first 8 bytes and ignores the rest, and fewer than 8 bytes make
    /// BinaryPrimitives throw.
    /// </summary>
    public static FileEndOfFileInformation Parse(ReadOnlySpan<byte> bytes) =>
        new()
        {
            EndOfFile = BinaryPrimitives.ReadUInt64LittleEndian(bytes)
        };
}
