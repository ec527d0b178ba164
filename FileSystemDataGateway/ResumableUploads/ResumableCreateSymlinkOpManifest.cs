/*
 * Manifest record for a pending symlink creation: parent node id, link file name, target path and
 * whether that path is rooted at the volume; Type reports CreateSymlink.
 */
namespace FileSystemDataGateway.ResumableUploads;

public sealed record ResumableCreateSymlinkOpManifest
  : ResumablePendingOpManifestBase
{
    public required string ParentFileNodeId { get; init; }
    public required string FileName { get; init; }
    public required string SymlinkSourcePath { get; init; }
    public required bool SymlinkIsRootedAtVolume { get; init; }

    protected override Type EqualityContract => typeof(ResumableCreateSymlinkOpManifest);
    public override ResumablePendingOpType Type => ResumablePendingOpType.CreateSymlink;
}
