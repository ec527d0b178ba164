/*
 * Represents a queued metadata operation that creates a symbolic link on the remote asset service
 * and shows it in local views until that is done. PersistAsync waits for the parent's asset id and
 * creates an empty file whose link target travels in its metadata. It then records the new asset
 * id in both repositories, sets the file's modification time, uploads zero bytes and refreshes the
 * read cache. IsReadyToPersist holds back persisting until any antecedent operation is Saved, and
 * Transition to Saved or Failed drops the antecedent reference.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;

namespace FileSystemDataGateway.Metadata.Operations
{
    [SuppressMessage("ReSharper", "ClassWithVirtualMembersNeverInherited.Global")]
    public record CreateSymlinkOperation(SymlinkSource SymlinkSource,
        UploadingFile FileIdentity,
        IFileNodeIdentity ParentFileNodeIdentity,
        string FileName,
        DateTimeOffset Timestamp,
        IFileNodeIdentityRepository FileNodeIdentityRepository,
        IAssetIdMappingRepository AssetIdMappingRepository,
        IUploadCancellationCleaner UploadCancellationCleaner,
        string PathWhenOpened,
        IMetadataOperation AntecedentOperation,
        AssetStatusWatcher StatusWatcher,
        string Id):ICreateOperation
    {
        IFileNodeIdentity ICreateOperation.FileIdentity => FileIdentity;
        public string Name => FileName;
        public Errors.FileSystemErrorType ErrorType => Errors.FileSystemErrorType.CreateError;
        /// <summary>
        /// Failure of the antecedent also counts as failure of this operation; once Transition
        /// clears the antecedent, only this operation's own Status counts.
        /// </summary>
        public bool IsFailed => Status == OperationStatus.Failed || (AntecedentOperation?.IsFailed ?? false);
        public bool IsCanceled => false;

        public OperationStatus Status { get; private set; }
        /// <summary>
        /// Creating this entry touches timestamps only on its parent directory.
        /// </summary>
        private readonly IFileNodeIdentity[] parentIdentitiesForTimestampUpdates = new[] { ParentFileNodeIdentity };
        public IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates => parentIdentitiesForTimestampUpdates;

        /// <summary>
        /// If both identities compare equal, the set holds a single entry.
        /// </summary>
        private readonly IReadOnlySet<IFileNodeIdentity> referencedIdentities = new HashSet<IFileNodeIdentity>()
        	{ FileIdentity, ParentFileNodeIdentity };
        public IReadOnlySet<IFileNodeIdentity> ReferencedIdentities => referencedIdentities;
        /// <summary>
        /// Also true after any Transition, because Transition sets the antecedent to null.
        /// </summary>
        public bool IsReadyToPersist => AntecedentOperation == null ||
                                        AntecedentOperation.Status == OperationStatus.Saved;
        public IMetadataOperation? AntecedentOperation { get; private set; } = AntecedentOperation;

        /// <summary>
        /// A new FileNode is built on every read; the link has size zero, and all three timestamps
        /// equal Timestamp.
        /// </summary>
        public FileNode FileNode => new()
        {
            ParentFileNodeIdentity = ParentFileNodeIdentity,
            FileNodeIdentity = FileIdentity,
            FileName = FileName,
            CreatedAt = Timestamp,
            LastModifiedAt = Timestamp,
            UpdatedAt = Timestamp,
            FileSize = 0,
            IsRemoteUploading = false,
            IsDirectory = false,
            SymlinkSource = SymlinkSource
        };
        public async Task PersistAsync( IFrameApiClient frameApiClient,
            IMetadataReadCache readCache,
            DriveConfig driveConfig,
            CancellationToken token = default)
        {
            try
            {
                // The parent may itself still be pending creation, so this waits until its asset
                // id is known or the token is canceled.
                var parentAssetId = await ParentFileNodeIdentity.WaitForAssetId(token);
                // The link target is carried in the asset metadata, not in the file content.
                var metadata = OpaqueMetadataWrapper.BuildForSymlink(SymlinkSource.IsRootedAtVolume, SymlinkSource.SourcePath);
                var createResponse = await frameApiClient.CreateFileAsync(
                    driveConfig.AccountId,
                    driveConfig.ProjectId,
                    parentAssetId,
                    FileName,
                    metadata
                );
                var createdAsset = createResponse.Asset;
                readCache.PutVersionStackFromLocal([createdAsset]);
                // The mapping and identity records are written before the timestamp and content
                // steps; a later failure does not undo them here.
                AssetIdMappingRepository.SetWithContentType(FileIdentity.FileNodeId, createResponse.Asset.Id, createResponse.ContentType);

                FileNodeIdentityRepository.RecordFileAssetCreated(
                    FileIdentity,
                    new AssetUploadDetails {
                        AssetId = createResponse.Asset.Id,
                        ContentType = createResponse.ContentType
                    });
                
                var updateTimestampsResponse = await frameApiClient.SetLastModifiedAtAsync(
                    new SetLastModifiedAtRequest
                    {
                        AssetAddress = new AssetAddress
                        {
                            AccountId = driveConfig.AccountId,
                            ProjectId = driveConfig.ProjectId,
                            AssetId = createdAsset.Id
                        },
                        LastModifiedAt = Timestamp
                    });
                readCache.UpdateFromLocal(updateTimestampsResponse);
                
                // Zero bytes are sent to the upload URL returned by the create call, which matches
                // FileSize 0.
                await UploadEmptyContentAsync(frameApiClient, createResponse);
                
                // A null result leaves the cache holding the values already stored.
                var updated = await StatusWatcher.WaitForAssetStatus(createResponse.Asset.Id, 0);
                if (updated != null)
                {
                    readCache.UpdateFromLocal(updated);
                }
                
                // This happens only on success; after a failure the identity stays tracked by the
                // cleaner.
                UploadCancellationCleaner.Untrack(FileIdentity);
                Transition(OperationStatus.Saved);
            }
            catch (Exception ex)
            {
                // Status becomes Failed before the exception is recorded, and the bare throw keeps
                // its original stack.
                Transition(OperationStatus.Failed);
                FileNodeIdentityRepository.RecordFileAssetException(FileIdentity, ex);
                throw;
            }
        }
          private static async Task UploadEmptyContentAsync(IFrameApiClient frameApiClient, FrameApi.Client.CreateFileResponse response) {
            using var emptyContentStream = new MemoryStream();
            await frameApiClient.PutAssetContentsAsync(
                response.Url,
                response.ContentType,
                emptyContentStream
            );
        }
        /// <summary>
        /// Shows the pending link in a directory listing of the matching parent only, replacing any
        /// child with the same exact, case-sensitive name. For example, children [("a", X)] with
        /// FileName "a" become [("a", FileIdentity)].
        /// </summary>
        public Task ApplyPendingChangesToChildrenAsync(IFileNodeIdentity parentFileNodeIdentity, List<(string Name, IFileNodeIdentity FileNodeIdentity)> children, Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack)
        {
            if (!Equals(parentFileNodeIdentity, ParentFileNodeIdentity)) return Task.CompletedTask;
            children.RemoveAll(it=>it.Name == FileName);
            children.Add((FileName, FileIdentity));
            return Task.CompletedTask;
        }

        public bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity)
        {
            // Matching is by FileNodeId alone, so a different identity object that carries the
            // same id also counts.
            if (FileIdentity.FileNodeId == fileNodeIdentity.FileNodeId) return true;
            if (ParentFileNodeIdentity.FileNodeId == fileNodeIdentity.FileNodeId) return true;
            return false;
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent Transition calls cannot interleave
        /// the status and antecedent writes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Transition(OperationStatus status)
        {
            Status = status;
            AntecedentOperation = null;
        }

        public IResumablePendingOpManifest BuildResumableManifest()
        {
            // Identities are reduced to their FileNodeId, and the symlink source to its path and
            // root flag; the antecedent and service references are not included.
            return new ResumableCreateSymlinkOpManifest
            {
                Id = Id,
                Timestamp = Timestamp,
                PathWhenOpened = PathWhenOpened,
                FileNodeId = FileIdentity.FileNodeId,
                ParentFileNodeId = ParentFileNodeIdentity.FileNodeId,
                FileName = FileName,
                SymlinkSourcePath = SymlinkSource.SourcePath,
                SymlinkIsRootedAtVolume = SymlinkSource.IsRootedAtVolume
            };
        }

    }
}
