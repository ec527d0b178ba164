/*
 * Manifest record for a pending delete, holding the parent node id, the entry's name and whether
 * it is a directory; Type reports Delete.
 */
namespace FileSystemDataGateway.ResumableUploads;

public sealed record ResumableDeleteOpManifest
  : ResumablePendingOpManifestBase
{
    public required string ParentFileNodeId { get; init; }
    public required string FileName { get; init; }
    public required bool IsDirectory { get; init; }
  
    protected override Type EqualityContract => typeof(ResumableDeleteOpManifest);
    public override ResumablePendingOpType Type => ResumablePendingOpType.Delete;
}
