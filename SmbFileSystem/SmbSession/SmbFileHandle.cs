/*
 * Defines a 16-byte file handle id that wraps a Guid, and the SMB handle record that pairs the id
 * with the gateway's underlying handle. The record also carries per-handle state: the directory
 * listing offset, memoized nodes, delete-on-close and an optional attribute target. Closing and
 * the handle path go to the underlying handle.
 */
using System.Runtime.CompilerServices;
using FileSystemDataGateway;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Metadata;

namespace SmbFileSystem.SmbSession;

public readonly record struct SmbFileHandleId
{
    public required Guid Guid { get; init; }

    public string StringValue => Guid.ToString();

    public static SmbFileHandleId Zero => new() { Guid = Guid.Empty };

    /// <summary>
    /// Writes UInt128.MaxValue little-endian, so all 16 bytes are 0xFF.
    /// </summary>
    public static SmbFileHandleId MaxValue => FromValue(UInt128.MaxValue);

    public static SmbFileHandleId FromValue(UInt128 value) =>
        new() { Guid = SmbFileSystem.SmbSupport.GuidFromValue.Get(value) };

    public static SmbFileHandleId FromBytes(ReadOnlySpan<byte> bytes)
    {
        // Longer spans are accepted; only the first 16 bytes are read.
        if (bytes.Length < Size)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes), "expected at least 16 bytes for SmbFileId");
        }

        return new SmbFileHandleId { Guid = new Guid(bytes.Slice(0, Size)) };
    }

    private const int Size = 16;
}

public record SmbFileHandleAttributeData
{
    public required string AttributeName { get; init; }
    public required string FilePath { get; init; }
}

public record SmbFileHandle
{
    public required SmbFileHandleId Id { get; init; }
    public required IFileHandle UnderlyingHandle { get; init; }
    public SmbFileHandleAttributeData? Attribute { get; init; }
    public string? FileNodeId => FileNodeIdentity?.FileNodeId;

    /// <summary>
    /// Null when the underlying handle is not an IHardFileHandle, which makes FileNodeId null as
    /// well.
    /// </summary>
    public IFileNodeIdentity? FileNodeIdentity =>
        (UnderlyingHandle as IHardFileHandle)?.FileNodeIdentity;

    public int QueryDirectoryOffset { get; init; } = 0;

    public bool DeleteOnClose { get; init; }

    public IReadOnlyList<FileNode>? MemoizedFileNodes { get; init; }

    public Task CloseAsync() => UnderlyingHandle.CloseAsync();
    
    public string HandlePath => UnderlyingHandle.HandlePath;
}
