/*
 * Writes EaSize as a single 4-byte little-endian unsigned value.
 */
using SmbFileSystem.BinarySupport;
using System;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileEaInformation
{
    public required UInt32 EaSize { get; init; }

    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryWriter.LittleEndian.WriteUInt32(EaSize);
}
