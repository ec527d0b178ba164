#region

using FileSystemDataGateway.Metadata.Operations;

#endregion

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Queue of metadata operations not yet persisted. Callers overlay its effects on fetched state so
/// local changes show before upload.
/// </summary>
public interface IPendingOperations
{
    /// <summary>
    ///     Merges every queued PENDING op's create/delete/rename effect on the children of
    ///     <paramref name="parentFileNodeIdentity" /> into the result of <paramref name="fetchChildrenAsync" />,
    ///     skipping any child already present in the fetched set (matched by either its latest or
    ///     its original file-node identity, since a change queue may re-bind its identity). This
    ///     keeps a not-yet-uploaded file listable by its POSIX name without waiting on the upload
    ///     lock; once the op is evicted its asset is already part of the fetched listing, so the
    ///     pending entry is dropped rather than shown twice.
    /// </summary>
    Task<List<(string Name, IFileNodeIdentity FileNodeIdentity)>> ApplyPendingChangesToChildrenAsync(
        IFileNodeIdentity parentFileNodeIdentity,
        Func<Task<List<(string Name, IFileNodeIdentity FileNodeIdentity)>>> fetchChildrenAsync,
        CancellationToken cancellationToken);
    
    FileNode? TryGetPendingCreateFileNode(IFileNodeIdentity fileNodeIdentity);

    FileNode ApplyPendingChangesToFileNode(FileNode fileNode);

    int Count { get; }

    long InFlightOperationCount { get; }

    long TargetMaxConcurrentOperations { get; }

    /// <summary>
    /// Carries both parent identities and both names so one operation describes a move between
    /// folders. The original identity allows matching after a change queue re-binds.
    /// </summary>
    void EnqueueRename(
        string pathWhenOpened,
        IFileNodeIdentity fileNodeIdentity,
        IFileNodeIdentity sourceParentIdentity,
        string oldName,
        IFileNodeIdentity destinationParentIdentity,
        string newName,
        IFileNodeIdentity originalFileNodeIdentity,
        PendingOpReplayInfo? replayInfo = null);

    /// <summary>
    /// isDirectory is passed explicitly; the identity alone does not say whether a directory is
    /// being deleted.
    /// </summary>
    void EnqueueDelete(
        string pathWhenOpened,
        IFileNodeIdentity fileNodeIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        bool isDirectory,
        PendingOpReplayInfo? replayInfo = null);

    /// <summary>
    ///     Queues a create-file operation for replay on a future mount.
    /// </summary>
    /// <param name="originalAssetIdIsZeroBytes">
    ///     When true, the original asset at the path being overwritten (if any)
    ///     is known to be zero bytes.
    /// </param>
    PendingOpReplayInfo? EnqueueCreateFile(
        string pathWhenOpened,
        UploadingFile identity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        IFileNodeIdentity originalFileNodeIdentity,
        bool originalAssetIdIsZeroBytes = false,
        PendingOpReplayInfo? replayOptions = null);

    /// <summary>
    /// Takes an UploadingDirectory, so only freshly created directory identities can be queued
    /// here.
    /// </summary>
    void EnqueueCreateDirectory(
        string pathWhenOpened,
        UploadingDirectory fileNodeIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string directoryName,
        PendingOpReplayInfo? replayInfo = null);

    /// <summary>
    ///     Queues a symlink create. <paramref name="fileNodeIdentity" /> is a fresh
    ///     <see cref="UploadingFile" /> identity reserved for the link's synthetic
    ///     file node, and <paramref name="parentFileNodeIdentity" /> is the containing
    ///     folder.
    /// </summary>
    void EnqueueCreateSymlink(
        string pathToSymlink,
        SymlinkSource source,
        UploadingFile fileNodeIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        PendingOpReplayInfo? replayInfo = null);
    
    void EnqueueSetLastModifiedAt(
        string pathWhenOpened,
        DateTimeOffset lastModifiedAt,
        IFileNodeIdentity fileNodeIdentity,
        PendingOpReplayInfo? replayInfo = null);
}
