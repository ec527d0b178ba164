/*
 * Represents a pending remote directory creation and carries it through to the asset store.
 * IsReadyToPersist holds the operation back until any antecedent operation is Saved. PersistAsync
 * waits for the parent's asset id, creates the folder, then stamps its last-modified time. Only
 * after both remote calls succeed does it update the read cache, the id mappings and the
 * cancellation tracking. Until it is persisted, ApplyPendingChangesToChildrenAsync overlays the
 * new folder on its parent's child listings, and BuildResumableManifest captures the identifiers
 * needed to rebuild the operation later.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata.Operations;

public record CreateDirectoryOperation(
    string PathWhenOpened,
    UploadingDirectory FileIdentity,
    IFileNodeIdentity ParentFileNodeIdentity,
    string FolderName,
    DateTimeOffset Timestamp,
    IFileNodeIdentityRepository FileNodeIdentityRepository,
    IAssetIdMappingRepository AssetIdMappingRepository,
    IUploadCancellationCleaner UploadCancellationCleaner,
    ILogger Logger,
    string Id,
    IMetadataOperation? AntecedentOperation = null) : ICreateOperation
{
    IFileNodeIdentity ICreateOperation.FileIdentity => FileIdentity;

    public string Name => FolderName;

    public FileSystemErrorType ErrorType => FileSystemErrorType.CreateError;

    public bool IsFailed => Status == OperationStatus.Failed;
    /// <summary>
    /// Status here only ever becomes Saved or Failed, so this operation never reports cancellation.
    /// </summary>
    public bool IsCanceled => false;

    /// <summary>
    /// Written only by PersistAsync: Saved on success, or Failed on any exception.
    /// </summary>
    public OperationStatus Status { get; private set; }

    /// <summary>
    /// Both conditions must hold, so operations chained through AntecedentOperation persist
    /// strictly in order.
    /// </summary>
    public bool IsReadyToPersist =>
        Status == OperationStatus.Pending &&
        (AntecedentOperation is null || AntecedentOperation.Status == OperationStatus.Saved);

    /// <summary>
    /// Evaluated once at construction from the constructor parameter.
    /// </summary>
    public IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates { get; } = [ParentFileNodeIdentity];

    public IReadOnlySet<IFileNodeIdentity> ReferencedIdentities { get; } = new HashSet<IFileNodeIdentity>
    {
        FileIdentity,
        ParentFileNodeIdentity
    };

    public FileNode FileNode => new()
    {
        ParentFileNodeIdentity = ParentFileNodeIdentity,
        FileNodeIdentity = FileIdentity,
        FileName = FolderName,
        CreatedAt = Timestamp,
        LastModifiedAt = Timestamp,
        UpdatedAt = Timestamp,
        IsDirectory = true
    };

    public async Task PersistAsync(
        IFrameApiClient frameApiClient,
        IMetadataReadCache metadataReadCache,
        DriveConfig driveConfig,
        CancellationToken token = default)
    {
        try
        {
            // Awaiting the parent's asset id is what makes a nested folder wait until its parent
            // exists remotely.
            var parentAssetId = await ParentFileNodeIdentity.WaitForAssetId(token);
            var createdFolderAsset = await frameApiClient.CreateFolderAsync(
                driveConfig.AccountId,
                driveConfig.ProjectId,
                parentAssetId,
                FolderName
            );
            metadataReadCache.RecordNewDirectory(createdFolderAsset);
            Logger.LogInformation("Created directory: {Name}, assetId: {AssetId}, fnid: {FNID}", FolderName, createdFolderAsset.Id, FileIdentity.FileNodeId);
            // The timestamp is set in a second call; the asset it returns replaces the cached
            // entry recorded just after creation.
            var updatedAsset = await frameApiClient.SetLastModifiedAtAsync(
                new SetLastModifiedAtRequest
                {
                    AssetAddress = new AssetAddress
                    {
                        AccountId = driveConfig.AccountId,
                        ProjectId = driveConfig.ProjectId,
                        AssetId = createdFolderAsset.Id,
                    },
                    LastModifiedAt = Timestamp
                });
            metadataReadCache.UpdateFromLocal(updatedAsset);
            // Mappings and untracking come only after both remote calls succeed, so a throw in
            // either leaves them unrecorded.
            AssetIdMappingRepository.Set(FileIdentity.FileNodeId, createdFolderAsset.Id);
            FileNodeIdentityRepository.RecordDirectoryAssetCreated(FileIdentity, createdFolderAsset.Id);
            UploadCancellationCleaner.Untrack(FileIdentity);
            Status = OperationStatus.Saved;
        }
        catch (Exception e)
        {
            // Records the exception against this identity, then rethrows so the caller also sees
            // the failure.
            FileNodeIdentityRepository.RecordDirectoryAssetException(FileIdentity, e);
            Status = OperationStatus.Failed;
            throw;
        }
    }

    public Task ApplyPendingChangesToChildrenAsync(
        IFileNodeIdentity parentFileNodeIdentity,
        List<(string Name, IFileNodeIdentity FileNodeIdentity)> children,
        Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack)
    {
        // Only listings of this folder's parent are affected.
        if (!Equals(parentFileNodeIdentity, ParentFileNodeIdentity))
        {
            return Task.CompletedTask;
        }

        // Removing any same-named entry first keeps a single entry, e.g. [("a", X)] with
        // FolderName "a" becomes [("a", FileIdentity)]; the comparison is case-sensitive.
        children.RemoveAll(it => it.Name == FolderName);
        children.Add((FolderName, FileIdentity));

        return Task.CompletedTask;
    }

    public bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity)
    {
        // Matches by FileNodeId rather than by reference, for the folder itself or its parent.
        if (FileIdentity.FileNodeId == fileNodeIdentity.FileNodeId)
        {
            return true;
        }

        if (ParentFileNodeIdentity.FileNodeId == fileNodeIdentity.FileNodeId)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Holds only ids, names and the timestamp; repositories and the logger are left out.
    /// </summary>
    public IResumablePendingOpManifest BuildResumableManifest() =>
        new ResumableCreateDirectoryOpManifest
        {
            Id = Id,
            Timestamp = Timestamp,
            PathWhenOpened = PathWhenOpened,
            FileNodeId = FileIdentity.FileNodeId,
            ParentFileNodeId = ParentFileNodeIdentity.FileNodeId,
            FolderName = FolderName,
        };
}
