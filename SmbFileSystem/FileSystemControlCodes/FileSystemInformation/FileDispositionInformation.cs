/*
 * Holds one delete flag that is sent as a single byte, 1 for true and 0 for false.
 */
using System;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileDispositionInformation : IFileSystemInformation
{
    public required bool ShouldDelete { get; init; }

    public ReadOnlyMemory<byte> ToBytes() => ShouldDelete ? new []{ (byte)1 } : new byte[]{ 0 };

    public static FileDispositionInformation Parse(ReadOnlySpan<byte> bytes) => new()
    {
        ShouldDelete = bytes[0] == 1
    };
}
