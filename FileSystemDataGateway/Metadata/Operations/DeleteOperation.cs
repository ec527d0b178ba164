/*
 * Represents one pending delete of a file node. It becomes ready only once its antecedent
 * operation is saved and a grace period (default 100 ms past Timestamp) has passed. The
 * constructor starts a background wait that calls notifyReady once the delete is ready, still
 * pending and not canceled. A later operation on the same parent and name can absorb the delete
 * through TryCancelIfAssociated. PersistAsync claims the operation through TryStartPersisting,
 * deletes the remote asset, records the soft delete in the read cache and ends as Saved or Failed.
 * Synchronized methods lock on the instance, so cancelling and starting to persist cannot
 * interleave.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;

namespace FileSystemDataGateway.Metadata.Operations;

public record DeleteOperation : IMetadataOperation
{
    public DeleteOperation(string PathWhenOpened, IFileNodeIdentity FileNodeIdentity, IFileNodeIdentity ParentFileNodeIdentity, string FileName, bool IsDirectory, DateTimeOffset Timestamp,
        IMetadataOperation? antecedentOperation, DateTimeSupport.ITimeSource timeSource,
        Func<Task> notifyReady, string opId, TimeSpan? deleteTimeout = null)
    {
        Id = opId;
        this.PathWhenOpened = PathWhenOpened;
        this.FileNodeIdentity = FileNodeIdentity;
        this.ParentFileNodeIdentity = ParentFileNodeIdentity;
        this.FileName = FileName;
        this.IsDirectory = IsDirectory;
        this.Timestamp = Timestamp;
        AntecedentOperation = antecedentOperation;
        _timeSource = timeSource;
        // Only the parent directory gets its timestamp refreshed when this delete lands.
        ParentIdentitiesForTimestampUpdates = [ParentFileNodeIdentity];

        // The file and its parent are both referenced, so operations touching either can find this
        // delete.
        ReferencedIdentities = new HashSet<IFileNodeIdentity>()
        {
            FileNodeIdentity,
            ParentFileNodeIdentity
        };

        _deleteTimeout = deleteTimeout ?? TimeSpan.FromMilliseconds(100);
        // Example: Timestamp 10:00:00.000, now 10:00:00.030 and a 100 ms timeout leave 70 ms. If
        // the deadline has already passed, no background notification is scheduled.
        TimeSpan timeLeftUntilReady = Timestamp.Add(_deleteTimeout) - _timeSource.Now();

        // we can have up to one delete pending per file node, so there is no risk of queue over-taking
        if (timeLeftUntilReady > TimeSpan.Zero)
        {
            Task.Delay(timeLeftUntilReady)
                .ContinueWith(async delayTask =>
                {
                    await delayTask.ConfigureAwait(false);

                    // wait for antecedent operations before notifying
                    while (!IsReadyToPersist && !IsCanceled && !IsFailed)
                    {
                        await Task.Delay(50).ConfigureAwait(false);
                    }

                    // Re-checks under the current state, so a delete that was canceled or already
                    // persisted in the meantime is not reported as ready.
                    if (IsReadyToPersist && !IsCanceled && Status == OperationStatus.Pending)
                    {
                        await notifyReady().ConfigureAwait(false);
                    }
                });
        }
    }

    private readonly DateTimeSupport.ITimeSource _timeSource;
    /// <summary>
    /// Set under the instance lock in TryStartPersisting; once true, TryCancelIfAssociated refuses
    /// to cancel.
    /// </summary>
    private bool _hasStartedPersisting;
    private readonly TimeSpan _deleteTimeout;

    /// <summary>
    /// tries to cancel if the file and directory has the same name and directory,
    /// needed when we unify different operations against the same file and directory to an existing one
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryCancelIfAssociated(IFileNodeIdentity parentFileNodeIdentity, string fileName, [NotNullWhen(true)] out IFileNodeIdentity? fileNodeIdentity)
    {
        fileNodeIdentity = default;
        // Only an unsaved, not-yet-persisting delete with the same parent and file name can be
        // absorbed.
        if (Status == OperationStatus.Saved || _hasStartedPersisting || parentFileNodeIdentity != ParentFileNodeIdentity || fileName != FileName)
        {
            return false;
        }

        // Once canceled, IsReadyToPersist ignores the grace period, IsAntecedentOf returns false
        // and TryStartPersisting refuses.
        IsCanceled = true;
        // With an unsaved antecedent the status stays Pending; CompleteCancellation marks it Saved
        // once that antecedent is saved.
        if (AntecedentOperation == null || AntecedentOperation.Status == OperationStatus.Saved)
        {
            Transition(OperationStatus.Saved);
        }

        // Hands back the deleted node's identity so the absorbing operation can reuse it.
        fileNodeIdentity = FileNodeIdentity;
        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    internal void CompleteCancellation()
    {
        // For a canceled delete, being ready means only that the antecedent is gone or saved.
        if (IsCanceled && IsReadyToPersist)
        {
            Transition(OperationStatus.Saved);
        }
    }

    public async Task PersistAsync(IFrameApiClient frameApiClient, IMetadataReadCache readCache, DriveConfig driveConfig, CancellationToken token = default)
    {
        try
        {
            // Returns without touching Status if the delete is not pending or was canceled.
            if (!TryStartPersisting())
            {
                return;
            }

            // The asset id may not exist yet, for example while an earlier operation is still
            // creating it, so this waits for it.
            string assetId = await FileNodeIdentity.WaitForAssetId(token);
            DeleteAssetRequest request = new()
            {
                AssetAddress = new AssetAddress()
                {
                    AccountId = driveConfig.AccountId,
                    ProjectId = driveConfig.ProjectId,
                    AssetId = assetId
                }
            };

            try
            {
                FrameAsset soft_deleted_asset = await frameApiClient.DeleteAssetAsync(request);
                readCache.RecordSoftDeletedAsset(soft_deleted_asset);
            }
            catch (HttpRequestException exc) when (exc.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                readCache.RecordSoftDeletedAssetById(assetId);
            }

            Transition(OperationStatus.Saved);
        }
        catch
        {
            // Any exception, including token cancellation, marks the delete Failed before
            // rethrowing, which makes IsFailed true.
            Transition(OperationStatus.Failed);
            throw;
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private bool TryStartPersisting()
    {
        if (Status != OperationStatus.Pending || IsCanceled)
        {
            return false;
        }

        _hasStartedPersisting = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void Transition(OperationStatus status)
    {
        Status = status;
        // Dropping the antecedent makes HasAntecedent false, and IsFailed then reflects only this
        // operation's own status.
        AntecedentOperation = null;
    }

    public async Task ApplyPendingChangesToChildrenAsync(IFileNodeIdentity parentFileNodeIdentity, List<(string, IFileNodeIdentity)> children,
        Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack)
    {
        // Only listings of this delete's own parent directory are adjusted.
        if (!Equals(parentFileNodeIdentity, ParentFileNodeIdentity))
        {
            return;
        }

        if (IsCanceled)
        {
            return;
        }

        HashSet<IFileNodeIdentity> versions = await getVersionStack(FileNodeIdentity);
        // Hides the deleted entry by name and by any identity in its version stack. Example: given
        // [("a.txt", X), ("b.txt", Y)] and FileName "a.txt", only b.txt remains.
        children.RemoveAll(it => it.Item1 == FileName || versions.Contains(it.Item2));
    }

    public bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity)
    {
        // if the deletion is just waiting for timestamp to be read, we allow the changes to proceed by canceling
        if (IsCanceled)
        {
            return false;
        }

        // Operations on the parent directory or on the file itself must wait for this delete.
        if (ParentFileNodeIdentity.FileNodeId == fileNodeIdentity.FileNodeId)
        {
            return true;
        }

        // delete is antecedent of operations against actual file for now, later we might limit to rename only if
        // we want to allow creating new file with same name concurrently
        if (FileNodeIdentity.FileNodeId == fileNodeIdentity.FileNodeId)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The manifest stores plain node ids and the delete's fields, but no status or antecedent.
    /// </summary>
    public IResumablePendingOpManifest BuildResumableManifest() =>
        new ResumableDeleteOpManifest()
        {
            Id = Id,
            Timestamp = Timestamp,
            PathWhenOpened = PathWhenOpened,
            FileNodeId = FileNodeIdentity.FileNodeId,
            ParentFileNodeId = ParentFileNodeIdentity.FileNodeId,
            FileName = FileName,
            IsDirectory = IsDirectory,
        };
    
    public string Id { get; }
    public FileSystemErrorType ErrorType => FileSystemErrorType.DeleteError;
    public bool IsFailed => Status == OperationStatus.Failed || AntecedentOperation?.IsFailed == true;
    public OperationStatus Status { get; private set; }
    public IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates { get; }
    /// <summary>
    /// Example: Timestamp 10:00:00.000 with the default timeout is ready from 10:00:00.100,
    /// provided any antecedent is saved; when canceled, the time check is skipped.
    /// </summary>
    public bool IsReadyToPersist =>
        ((AntecedentOperation == null || AntecedentOperation.Status == OperationStatus.Saved) &&
         (IsCanceled || Timestamp + _deleteTimeout <= _timeSource.Now()));

    public bool IsLockFileOperation => LockFilePredicate.IsLockFile(FileName);
    public bool HasAntecedent => AntecedentOperation != null;
    public bool IsCanceled { get; private set; }
    public bool IsDirectory { get; }
    public string PathWhenOpened { get; }
    public IFileNodeIdentity FileNodeIdentity { get; }
    public IFileNodeIdentity ParentFileNodeIdentity { get; }
    public IReadOnlySet<IFileNodeIdentity> ReferencedIdentities { get; }
    public string FileName { get; }
    public DateTimeOffset Timestamp { get; }
    public IMetadataOperation? AntecedentOperation { get; private set; }
}
