/*
 * Writes volume attribute flags and the file system's name as a little-endian block made of the
 * flags, a fixed maximum component name length, the name's byte length, and then the name itself.
 */
using System;
using System.Text;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

public record FileFsAttributeInformation : IFileSystemInformation
{
    public required FileSystemAttributes FileSystemAttributes { get; init; }
    public required FileSystemName FileSystemName { get; init; }

    private const UInt32 MaxComponentNameLength = 255;

    /// <summary>
    /// Only the listed names map to text, so any other enum value throws
    /// ArgumentOutOfRangeException and makes ToBytes fail too.
    /// </summary>
    private static string NameToString(FileSystemName name) => name switch
    {
        FileSystemName.FAT => "FAT",
        FileSystemName.FAT16 => "FAT16",
        FileSystemName.FAT32 => "FAT32",
        FileSystemName.exFAT => "exFAT",
        FileSystemName.NTFS => "NTFS",
        FileSystemName.CDFS => "CDFS",
        FileSystemName.UDF => "UDF",
        FileSystemName.CSVFS => "CSVFS",
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, null)
    };

    public ReadOnlyMemory<byte> ToBytes()
    {
        // Encoding.Unicode gives UTF-16LE with no terminator, so "NTFS" becomes 8 bytes, the
        // length field holds 8, and the whole block is 20 bytes.
        var nameBinary = Encoding.Unicode.GetBytes(NameToString(FileSystemName));

        return
            BinaryBuilder
                .LittleEndian()
                .Append32Bits((UInt32)FileSystemAttributes)
                .Append32Bits(MaxComponentNameLength)
                .Append32Bits((UInt32)nameBinary.Length)
                .AppendRawBytes(nameBinary)
                .Build();
    }
}
