/*
 * Manifest record for a pending change of a node's last-modified time, holding the new value; Type
 * reports SetLastModifiedAt.
 */
namespace FileSystemDataGateway.ResumableUploads;

public sealed record ResumableSetLastModifiedAtOpManifest
  : ResumablePendingOpManifestBase
{
    public required DateTimeOffset LastModifiedAt { get; init; }
  
    protected override Type EqualityContract => typeof(ResumableSetLastModifiedAtOpManifest);
    public override ResumablePendingOpType Type => ResumablePendingOpType.SetLastModifiedAt;
}
