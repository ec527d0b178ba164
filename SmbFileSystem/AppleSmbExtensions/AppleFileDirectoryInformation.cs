/*
 * Holds one directory-listing entry with Apple extension fields and writes it as a fixed 104-byte
 * header followed directly by the raw name bytes. HasNext decides whether the entry's first field
 * points to a following entry, so entries can be packed one after another. Equality and hashing
 * are written by hand so that two entries with the same name text compare equal even when they
 * hold different byte arrays.
 */
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.FileSystemControlCodes.FileSystemInformation;

namespace SmbFileSystem.AppleSmbExtensions;

public record AppleFileDirectoryInformation : IFileSystemDirectoryInformation
{
    /// <summary>
    /// Byte count of every field WriteTo writes before the name; both Length and ByteSize add the
    /// name length to it.
    /// </summary>
    private const int OffsetToFileName = 104;

    /// <summary>
    /// Unlike the other properties this has a setter, so it can be changed after the entry is
    /// built, for example to clear it on the final entry.
    /// </summary>
    public required bool HasNext { get; set; }
    public required uint FileIndex { get; init; }
    public required ulong CreationTime { get; init; }
    public required ulong LastAccessTime { get; init; }
    public required ulong LastWriteTime { get; init; }
    public required ulong ChangeTime { get; init; }
    public required ulong EndOfFile { get; init; }
    public required ulong AllocationSize { get; init; }
    public required FileAttributes FileAttributes { get; init; }
    /// <summary>
    /// When null, WriteTo writes uint.MaxValue in this field instead of a tag.
    /// </summary>
    public FileSystemControlCodes.FsControlOutput.ReparseTags? ReparseTag { get; init; }
    public required AppleReadDirFlags Flags { get; init; }
    public required ulong ResourceForkLength { get; init; }
    public required ICompressedFinderInfo CompressedFinderInfo { get; init; }
    public required ushort UnixMode { get; init; }
    public required FileId FileId { get; init; }
    /// <summary>
    /// Raw name bytes, written as they are; equality decodes them as UTF-16.
    /// </summary>
    public required byte[] FileName { get; init; }

    public int Length => OffsetToFileName + FileName.Length;

    public Span<byte> WriteTo(Span<byte> destination)
    {
        // The offset equals this entry's full length, so the next entry starts right after the
        // name with no alignment padding; a 20-byte name gives 124, and 0 marks the last entry.
        var nextEntryOffset = HasNext ? (uint)(OffsetToFileName + FileName.Length) : 0;
        return destination
            .WriteUInt32(nextEntryOffset)
            .WriteUInt32(FileIndex)
            .WriteUInt64(CreationTime)
            .WriteUInt64(LastAccessTime)
            .WriteUInt64(LastWriteTime)
            .WriteUInt64(ChangeTime)
            .WriteUInt64(EndOfFile)
            .WriteUInt64(AllocationSize)
            .WriteUInt32((uint)FileAttributes)
            .WriteUInt32((uint)FileName.Length)
            .WriteUInt32(ReparseTag.HasValue ? (uint)ReparseTag : uint.MaxValue)
            .WriteUInt16((ushort)Flags)
            .WriteUInt64(ResourceForkLength)
            .WriteBytes(CompressedFinderInfo.ToBytes())
            .WriteUInt16(UnixMode)
            .WriteFileId(FileId)
            .WriteBytes(FileName);
    }

    /// <summary>
    /// Gives the same value as Length, computed from name bytes alone, so a size can be known
    /// before an entry is built.
    /// </summary>
    public static uint ByteSize(byte[] fileName)
        => (uint)(OffsetToFileName + fileName.Length);

    /// <summary>
    /// Decoded text lets equality compare names by content, since a byte[] compared with default
    /// record equality matches only the same array.
    /// </summary>
    private string FileNameString => System.Text.Encoding.Unicode.GetString(FileName);

    public virtual bool Equals(AppleFileDirectoryInformation? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return HasNext == other.HasNext
               && 
               FileIndex == other.FileIndex
               &&
               CreationTime == other.CreationTime
               &&
               LastAccessTime == other.LastAccessTime
               &&
               LastWriteTime == other.LastWriteTime
               &&
               ChangeTime == other.ChangeTime
               &&
               EndOfFile == other.EndOfFile
               &&
               AllocationSize == other.AllocationSize
               &&
               FileAttributes == other.FileAttributes
               &&
               ReparseTag == other.ReparseTag
               &&
               Flags == other.Flags
               &&
               ResourceForkLength == other.ResourceForkLength
               &&
               CompressedFinderInfo.Equals(other.CompressedFinderInfo)
               &&
               UnixMode == other.UnixMode
               &&
               FileId.Equals(other.FileId)
               &&
               FileNameString.Equals(other.FileNameString);
    }

    /// <summary>
    /// Hashes the same fields Equals compares, including the decoded name, so equal entries always
    /// hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(HasNext);
        hashCode.Add(FileIndex);
        hashCode.Add(CreationTime);
        hashCode.Add(LastAccessTime);
        hashCode.Add(LastWriteTime);
        hashCode.Add(ChangeTime);
        hashCode.Add(EndOfFile);
        hashCode.Add(AllocationSize);
        hashCode.Add((int)FileAttributes);
        hashCode.Add(ReparseTag);
        hashCode.Add((int)Flags);
        hashCode.Add(ResourceForkLength);
        hashCode.Add(CompressedFinderInfo);
        hashCode.Add(UnixMode);
        hashCode.Add(FileId);
        hashCode.Add(FileNameString);
        return hashCode.ToHashCode();
    }
}
