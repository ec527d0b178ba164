/*
 * Writes one directory-listing entry into a caller-supplied span and returns the rest of that
 * span, so entries can be written back to back. The fixed header goes first: next-entry offset,
 * index, timestamps, sizes, attributes, name length, a tag or attribute-size field, a short name,
 * a reserved field and the file id. The full name follows it. HasNext is the only settable
 * property and decides whether the next-entry offset is this entry's Length or zero.
 */
namespace SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

using System.Text;
using BinarySupport;
using FsControlOutput;

public record FileIdBothDirectoryInformation : IFileSystemDirectoryInformation
{
    /// <summary>
    /// The 94 bytes run through the short name; the 10 cover the two reserved bytes and the file
    /// id, after which the name starts.
    /// </summary>
    private const int OffsetToFileName = 94 + 10;
    public required bool HasNext { get; set; }
    public required uint FileIndex { get; init; }
    public required ulong CreationTime { get; init; }
    public required ulong LastAccessTime { get; init; }
    public required ulong LastWriteTime { get; init; }
    public required ulong ChangeTime { get; init; }
    public required ulong EndOfFile { get; init; }
    public required ulong AllocationSize { get; init; }
    public required FileAttributes FileAttributes { get; init; }
    public ReparseTags? ReparseTag { get; init; } = null;
    public uint? ExtendedAttributesSize { get; init; } = null;
    public required FileId FileId { get; init; }
    public required byte[] FileName { get; init; }

    public int Length => OffsetToFileName + FileName.Length;

    public Span<byte> WriteTo(Span<byte> destination)
    {
        // The short name holds at most the first 24 bytes of FileName, zero-padded: a 10-byte name
        // copies 10 bytes and leaves 14 zeros.
        var bytesToCopy = Math.Min(FileName.Length, 24);
        var shortName = new byte[24];
        Array.Copy(FileName, shortName, bytesToCopy);
        // A set ExtendedAttributesSize wins over ReparseTag; with neither set the field is zero.
        var tagOrAttributesSize = ExtendedAttributesSize ?? (ReparseTag.HasValue ? (uint)ReparseTag.Value : default);
        // A 20-byte name gives 104 + 20 = 124, so a reader can step to the next entry; zero marks
        // the last one.
        var nextOffset = HasNext ? (uint)OffsetToFileName + (uint)FileName.Length : 0u;
        return destination
            .WriteUInt32(nextOffset)
            .WriteUInt32(FileIndex)
            .WriteUInt64(CreationTime)
            .WriteUInt64(LastAccessTime)
            .WriteUInt64(LastWriteTime)
            .WriteUInt64(ChangeTime)
            .WriteUInt64(EndOfFile)
            .WriteUInt64(AllocationSize)
            .WriteUInt32((uint)FileAttributes)
            .WriteUInt32((uint)FileName.Length)
            .WriteUInt32(tagOrAttributesSize)
            .WriteByte((byte)bytesToCopy)
            .WriteByte(0)
            .WriteBytes(shortName)
            .WriteUInt16(0)
            .WriteFileId(FileId)
            .WriteBytes(FileName)
            ;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("FileIdBothDirectoryInformation");
        builder.Append(" { ");

        if (this.PrintMembers(builder))
        {
            builder.Append(' ');
        }
        
        builder.Append('}');
        return builder.ToString();
    }
}
