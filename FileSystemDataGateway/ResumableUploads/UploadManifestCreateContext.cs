namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// Per-upload parameters. Marked required so the compiler catches missing
/// arguments at the call site.
/// </summary>
public sealed record UploadManifestCreateContext
{
    public required string CreateOpId { get; init; }

    public required DateTimeOffset CreateTimestamp { get; init; }

    public required string ParentFileNodeId { get; init; }

    public required string OriginalFileNodeId { get; init; }

    /// <summary>
    /// Required even though a bool defaults to false, so callers must set this value explicitly.
    /// </summary>
    public required bool OriginalAssetIdIsZeroBytes { get; init; }
}
