/*
 * Record of the parent identity, file name, create op id and timestamp, all required at
 * initialization, plus two optional fields.
 */
namespace FileSystemDataGateway.Metadata.FileNodes;

internal sealed record ResumeCreateInfo
{
    public required IFileNodeIdentity ParentFileNodeIdentity { get; init; }
    public required string FileName { get; init; }
    public required string CreateOpId { get; init; }
    public required DateTimeOffset CreateTimestamp { get; init; }

    /// <summary>
    /// If left unset, these two stay null and false.
    /// </summary>
    public IFileNodeIdentity? OriginalFileNodeIdentity { get; init; } = null;
    public bool OriginalAssetIdIsZeroBytes { get; init; } = false;
}
