/*
 * Describes a resumable pending file creation: target and parent node ids, the path when opened,
 * size, modification time, its parts and an encryption key. Its operation type is always
 * CreateFile, and its schema version defaults to 1.
 */
namespace FileSystemDataGateway.ResumableUploads;

public sealed record ResumableUploadManifest : IResumablePendingOpManifest
{
    public required string ClientId { get; init; }

    public required string FileNodeId { get; init; }

    public required string PathWhenOpened { get; init; }

    public required ulong FileSize { get; init; }

    public required DateTimeOffset LastModified { get; init; }

    /// <summary>
    /// Each part carries its own chunks, and counts as a copy when it names a source asset id.
    /// </summary>
    public required ResumablePart[] Parts { get; init; }

    public required string ParentFileNodeId { get; init; }

    public required string OriginalFileNodeId { get; init; }

    public required bool OriginalAssetIdIsZeroBytes { get; init; }

    public required byte[] EncryptionKey { get; init; }

    public required string FileName { get; init; }

    public required string Id { get; init; }

    /// <inheritdoc/>
    public int SchemaVersion { get; init; } = 1;

    /// <inheritdoc/>
    public required DateTimeOffset Timestamp { get; init; }

    /// <inheritdoc/>
    public ResumablePendingOpType Type => ResumablePendingOpType.CreateFile;
}
