using System;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

/// <summary>
/// Information whose serialised form is always empty.
/// </summary>
public record UnsupportedFileSystemInformation : IFileSystemInformation
{
    public ReadOnlyMemory<byte> ToBytes()
    {
        return Array.Empty<byte>();
    }
}
