#region

using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Errors;

#endregion

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Links an identity to a queue. Several identities can share one queue, as
/// AssociatedFileNodeIdentities lists.
/// </summary>
public delegate void AssociateFileNodeToChangeQueue(
    IFileNodeIdentity fileNodeIdentity,
    FileNodeChangeQueue changeQueue);

public interface IFileNodeChangeQueue : IDisposable
{
    string Id { get; }
    
    /// <summary>
    /// Because both latest and initial identities are exposed, the two can differ over the queue's
    /// life.
    /// </summary>
    IFileNodeIdentity LatestFileNodeIdentity { get; }

    IFileNodeIdentity InitialFileNodeIdentity { get; }

    bool IsFailed { get; }
    
    bool HasPersistingChange { get; }
    
    bool HasActiveChange { get; }

    bool IsDisposed { get; }

    bool HasQueuedUploadIntent { get; }

    long TotalPendingBytes { get; }

    IReadOnlyList<IFileNodeIdentity> AssociatedFileNodeIdentities { get; }

    /// <summary>
    /// updates is non-null whenever this returns true.
    /// </summary>
    bool TryGetAssetContentUpdates(
        [NotNullWhen(true)] out AssetContentUpdates? updates);

    /// <summary>
    /// lastModifiedAt is non-null whenever this returns true.
    /// </summary>
    bool TryGetLastModifiedAt([NotNullWhen(true)] out DateTimeOffset? lastModifiedAt);

    /// <summary>
    /// Opening can be refused. A false result means the handle id was not recorded.
    /// </summary>
    bool TryRecordFileHandleOpened(string fileHandleId);

    Task RecordFileHandleClosedAsync(string fileHandleId);

    /// <summary>
    /// Returns the initial updates together with the creation timestamp.
    /// </summary>
    Task<(AssetContentUpdates Updates, DateTimeOffset Timestamp)> InitializeForNewFileAsync(
        string fileHandleId,
        UploadingFile uploadingFileIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        string pathWhenOpened,
        string createOpId,
        DateTimeOffset createTimestamp);

    Task UpdateLastModifiedAtAsync(
        string fileHandleId,
        DateTimeOffset lastModified,
        string pathWhenOpened);

    Task<(AssetContentUpdates Updates, DateTimeOffset Timestamp)> UpdateAssetContentsAsync(
        string fileHandleId,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        FileNodeUpdatesRequest updates,
        string pathWhenOpened);

    Task SetFailedAsync(FileSystemErrorType errorType, string path);

    /// <summary>
    ///     True if this change queue has ever applied a write from the specified file handle
    ///     to its active content version. Used at close by an older file handle whose
    ///     access ID is no longer latest to decide whether its content supersedes the
    ///     active version (in which case the active is retired so the handle becomes
    ///     the new active).
    /// </summary>
    bool HasFileHandleWrittenToActiveVersion(string fileHandleId);

    /// <summary>
    ///     Stops the background resume-manifest writer for this queue (draining any pending
    ///     snapshot/delete work). Idempotent — a no-op if no writer currently exists.
    /// </summary>
    Task StopResumeManifestWriterAsync();
}
