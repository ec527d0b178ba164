/*
 * Contract for a queued metadata change. Each operation reports its status, readiness and failure,
 * and declares which node identities it blocks through IsAntecedentOf. It persists itself through
 * PersistAsync, patches directory listings before it lands, and can be saved as a resumable
 * manifest.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;

namespace FileSystemDataGateway.Metadata.Operations;

public interface IMetadataOperation
{
    public string PathWhenOpened { get; }
    public FileSystemErrorType ErrorType { get; }
    public bool IsFailed { get; }
    public OperationStatus Status { get; }
    public bool IsReadyToPersist { get; }
    /// <summary>
    /// The default builds a new empty set on each call, so operations that don't override it
    /// reference no identities.
    /// </summary>
    public IReadOnlySet<IFileNodeIdentity> ReferencedIdentities => new HashSet<IFileNodeIdentity>();
    public bool IsLockFileOperation => false;
    bool IsCanceled { get; }
    DateTimeOffset Timestamp { get; }
    string Id { get; }
    IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates { get; }
    Task PersistAsync(IFrameApiClient frameApiClient, IMetadataReadCache readCache, DriveConfig driveConfig, CancellationToken token = default);

    /// <summary>
    /// Implementations change the children list in place so listings reflect the change before it
    /// is persisted.
    /// </summary>
    Task ApplyPendingChangesToChildrenAsync(IFileNodeIdentity parentFileNodeIdentity, List<(string Name, IFileNodeIdentity FileNodeIdentity)> children,
        Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack);

    bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity);
    IResumablePendingOpManifest BuildResumableManifest();
}
