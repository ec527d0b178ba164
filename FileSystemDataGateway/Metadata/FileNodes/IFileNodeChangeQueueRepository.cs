using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Registry of per-file change queues. It is disposable, so the owner must dispose it.
/// </summary>
public interface IFileNodeChangeQueueRepository : IDisposable
{
    bool AnyFileNodeHasActiveOrPersistingChanges { get; }

    /// <summary>
    ///     True if any per-asset change queue currently has an upload intent queued and being
    ///     delayed (waiting for the file to close or the delay window to elapse). Used by the
    ///     quit gate to avoid blocking shutdown on a still-writeable delayed upload — those
    ///     intents are preserved across the app's exit and replayed on the next mount.
    /// </summary>
    bool AnyIntentsQueued { get; }

    int ActiveQueueCount { get; }

    /// <summary>
    ///     Maps any file node identity to the root (earliest) identity in its structural chain,
    ///     so all identities representing the same logical file resolve to a single anchor key.
    /// </summary>
    IFileNodeIdentity GetAnchorFileNodeIdentity(IFileNodeIdentity identity);

    /// <summary>
    /// Lookup takes both the file handle id and the identity. tryFetchFileNode is passed through
    /// for fetching the node.
    /// </summary>
    IFileNodeChangeQueue GetFileNodeChangeQueue(
        string fileHandleId,
        IFileNodeIdentity fileNodeIdentity,
        TryFetchFileNode tryFetchFileNode);


    /// <summary>
    /// Returns the queue along with the same initial changes and timestamp that
    /// InitializeForNewFileAsync produces.
    /// </summary>
    Task<(IFileNodeChangeQueue Queue, AssetContentUpdates initialChanges, DateTimeOffset createTimestamp)>
        CreateChangeQueueForNewFileAsync(
            string pathWhenOpened,
            string fileHandleId,
            IFileNodeIdentity parentFolderIdentity,
            string fileName,
            TryFetchFileNode tryFetchFileNode);

    (IFileNodeChangeQueue Queue, FileNode SyntheticFileNode) CreateChangeQueueForNewDirectory(
        string pathWhenOpened,
        string fileHandleId,
        IFileNodeIdentity parentFolderIdentity,
        string directoryName,
        TryFetchFileNode tryFetchFileNode);

    /// <summary>
    /// updates is non-null whenever this returns true.
    /// </summary>
    bool TryGetAssetContentUpdates(
        IFileNodeIdentity fileNodeIdentity,
        [NotNullWhen(true)] out AssetContentUpdates? updates);

    /// <summary>
    /// lastModifiedAt is non-null whenever this returns true.
    /// </summary>
    bool TryGetLastModifiedAt(
        IFileNodeIdentity fileNodeIdentity,
        [NotNullWhen(true)] out DateTimeOffset? lastModifiedAt);

    /// <summary>
    /// Repository-wide counterpart to the per-queue StopResumeManifestWriterAsync, which is
    /// idempotent.
    /// </summary>
    Task StopResumeManifestWritersAsync();
}
