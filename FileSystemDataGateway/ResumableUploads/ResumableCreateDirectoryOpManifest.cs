/*
 * Manifest record for a pending directory creation, naming the parent node's id and the new
 * folder; Type reports CreateDirectory.
 */
namespace FileSystemDataGateway.ResumableUploads;

public sealed record ResumableCreateDirectoryOpManifest
  : ResumablePendingOpManifestBase
{
    public required string ParentFileNodeId { get; init; }
    public required string FolderName { get; init; }
  
    protected override Type EqualityContract => typeof(ResumableCreateDirectoryOpManifest);
    public override ResumablePendingOpType Type => ResumablePendingOpType.CreateDirectory;
}
