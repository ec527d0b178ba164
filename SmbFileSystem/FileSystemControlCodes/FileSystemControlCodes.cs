using System.Text;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.FileSystemControlCodes;

/// <summary>File attributes (MS-FSCC 2.6).</summary>
[Flags]
public enum FileAttributes : uint
{
    NONE = 0x0,
    FILE_ATTRIBUTE_DIRECTORY = 0x10,
    FILE_ATTRIBUTE_NORMAL = 0x80,
    FILE_ATTRIBUTE_REPARSE_POINT = 0x400,
}

/// <summary>FileSystemAttributes of FileFsAttributeInformation (MS-FSCC 2.5.1).</summary>
[Flags]
public enum FileSystemAttributes : uint
{
    FILE_SUPPORTS_REPARSE_POINTS = 0x80,
    FILE_NAMED_STREAMS = 0x40000,
}

public enum FileSystemName
{
    FAT,
    FAT16,
    FAT32,
    exFAT,
    NTFS,
    CDFS,
    UDF,
    CSVFS,
}

/// <summary>The 64-bit file id the client sees (FileInternalInformation, directory entries, QFid).</summary>
public readonly record struct FileId(ulong Value)
{
    /// <summary>The root's id; the repository never hands it to another node.</summary>
    public static FileId ForRoot => new(2);
}

/// <summary>FILE_NOTIFY_INFORMATION (MS-FSCC 2.7.1).</summary>
public record FileNotifyInformation
{
    public required uint Action { get; init; }
    public required string FileName { get; init; }
    public bool HasNext { get; set; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        var name = Encoding.Unicode.GetBytes(FileName);
        // The 12 bytes are NextEntryOffset, Action and FileNameLength, four bytes each.
        var length = 12 + name.Length;
        // Only entries that have a next one are padded, and the offset counts the padding. For
        // example, "a.txt" gives 10 name bytes and length 22; with 2 padding bytes the offset is
        // 24.
        var padding = HasNext ? ByteAlignment.Padding(length, 4) : 0;
        return BinaryBuilder.LittleEndian()
            .Append32Bits(HasNext ? (uint)(length + padding) : 0)
            .Append32Bits(Action)
            .Append32Bits((uint)name.Length)
            .AppendRawBytes(name)
            .AppendPadding(padding)
            .Build();
    }

    public string Log => $"{Action}: {FileName}";
}
