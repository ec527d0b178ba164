/*
 * Immutable record describing one file or directory node: its identity and parent identity, name,
 * size, three timestamps, an optional symlink source, and flags for remote upload, lock-file and
 * local-change state. EdgeDestination turns the node into either an identity-based or a path-based
 * destination, depending on whether SymlinkSource is set.
 */
using DateTimeSupport;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway;

public record FileNode
{
    public required bool                   IsDirectory           { get; init; }
    public virtual   ulong                 FileSize              { get; init; }
    public required IFileNodeIdentity      ParentFileNodeIdentity { get; init; }
    /// <summary>
    /// Uses ?. so a null parent identity yields null here instead of throwing; required only forces
    /// the property to be assigned, not to be non-null.
    /// </summary>
    public           string?               ParentFileNodeId      => ParentFileNodeIdentity?.FileNodeId;
    public required IFileNodeIdentity      FileNodeIdentity      { get; init; }
    public           string                FileNodeId            => FileNodeIdentity.FileNodeId;
    public required string                 FileName              { get; init; }
    public required DateTimeOffset         CreatedAt             { get; init; }
    public required DateTimeOffset         UpdatedAt             { get; init; }
    public required DateTimeOffset         LastModifiedAt        { get; init; }
    public          SymlinkSource?         SymlinkSource         { get; init; }

    /// <summary>
    /// Builds a new object on every read and never actually returns null: HardEdgeDestination when
    /// there is no symlink source, otherwise a SymLinkEdgeDestination that takes LastModifiedAt as
    /// its timestamp.
    /// </summary>
    public IEdgeDestination? EdgeDestination
    {
        get
        {
            if (SymlinkSource == null)
                return new HardEdgeDestination { FileNodeIdentity = FileNodeIdentity };
            return new SymLinkEdgeDestination
            {
                SourcePath      = SymlinkSource.SourcePath,
                IsRootedAtVolume = SymlinkSource.IsRootedAtVolume,
                LastModified    = LastModifiedAt,
            };
        }
    }

    public bool                            IsRemoteUploading     { get; init; }
    public bool                            IsLockFile            { get; init; }
    public bool                            HasLocalChanges       { get; init; }

    /// <summary>
    /// Truncating to milliseconds first makes two times that differ only below a millisecond
    /// convert to the same file-time value.
    /// </summary>
    public ulong LastModifiedFileTime() => LastModifiedAt.TruncateToMillis().ToFileTimeUlong();
    public ulong CreatedAtFileTime()    => CreatedAt.TruncateToMillis()   .ToFileTimeUlong();
}
