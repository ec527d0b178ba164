/*
 * Records the creation of an empty file under a parent folder and later saves it to the remote
 * API. Until it is saved, it supplies a local FileNode and overlays itself onto listings of the
 * parent's children. PersistAsync first waits for the parent's asset id, the replaced file's asset
 * id when there is one, and the file's encryption key. It then creates the file remotely and
 * updates the read cache, the asset id mapping and the identity repository. Status is changed only
 * in PersistAsync, and IsReadyToPersist holds this operation back until its antecedent, if any, is
 * Saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Logging;
using DiskSupport;
using FileSystemDataGateway.Errors;
using FrameApi;
using FrameApi.Client;
using FileSystemDataGateway.ResumableUploads;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Drives;

namespace FileSystemDataGateway.Metadata.Operations
{
    public record CreateFileOperation(
        string PathWhenOpened,
        UploadingFile FileIdentity,
        IFileNodeIdentity ParentFileNodeIdentity,
        string FileName,
        DateTimeOffset Timestamp,
        IFileNodeIdentity? OriginalFileNode,
        IFileNodeIdentityRepository FileNodeIdentityRepository,
        IFileNodeIdentityEncryptionKeyRepository EncryptionKeyRepository,
        IAssetIdMappingRepository AssetIdMappingRepository,
        bool OriginalAssetIdIsZeroBytes,
        ILogger Logger,
        string Id,
        IMetadataOperation? AntecedentOperation = null
    ) : ICreateOperation
    {
        IFileNodeIdentity ICreateOperation.FileIdentity => FileIdentity;

        public string Name => FileName;

        public FileSystemErrorType ErrorType => FileSystemErrorType.CreateError;

        public bool IsFailed => Status == OperationStatus.Failed;

        public bool IsCanceled => false;

        public OperationStatus Status { get; private set; }

        /// <summary>
        /// Keeps operations in order: this one may persist only while Pending and after any
        /// antecedent operation has reached Saved.
        /// </summary>
        public bool IsReadyToPersist => Status == OperationStatus.Pending && (AntecedentOperation == null || AntecedentOperation.Status == OperationStatus.Saved);

        public bool IsLockFileOperation => LockFilePredicate.IsLockFile(FileName);

        /// <summary>
        /// Built once from the parent identity, so every read returns the same array instance.
        /// </summary>
        private readonly IFileNodeIdentity[] _parentIdentitiesForTimestampUpdates = new[] { ParentFileNodeIdentity };
        public IFileNodeIdentity[] ParentIdentitiesForTimestampUpdates => _parentIdentitiesForTimestampUpdates;

        public FileNode FileNode
        {
            get
            {
                // A new node is built on each read. The size is zero because the file is created
                // empty, and the created, updated and modified times all take the operation's
                // Timestamp.
                return new FileNode()
                {
                    ParentFileNodeIdentity = ParentFileNodeIdentity,
                    FileNodeIdentity = FileIdentity,
                    FileName = FileName,
                    CreatedAt = Timestamp,
                    UpdatedAt = Timestamp,
                    LastModifiedAt = Timestamp,
                    FileSize = 0,
                    IsRemoteUploading = false,
                    IsDirectory = false,
                };
            }
        }

        public async Task PersistAsync(IFrameApiClient frameApiClient, IMetadataReadCache readCache, DriveConfig driveConfig, CancellationToken token = default)
        {
            try
            {
                // These waits can block until earlier operations have given the identities asset
                // ids. The token cancels the waits but is not passed to the create call.
                var parentAssetId = await ParentFileNodeIdentity.WaitForAssetId(token);
                string? originalAssetId = null;
                if (OriginalFileNode != null)
                {
                    originalAssetId = await OriginalFileNode.WaitForAssetId(token);
                }
                var encryptionMetadata = await EncryptionKeyRepository.GetOrWaitForEncryptionKeyAsync(FileIdentity, token);
                var opaqueMetadata = OpaqueMetadataWrapper.BuildForEncryption(encryptionMetadata);
                var response = await frameApiClient.CreateFileMultipartAsync(driveConfig.AccountId, driveConfig.ProjectId, parentAssetId, FileName, OriginalAssetIdIsZeroBytes, originalAssetId, opaqueMetadata);
                readCache.PutVersionStackFromLocal(response.Updates.SourceAssets);
                // A replaced original that comes back with DeletedAt set is recorded in the cache
                // as soft-deleted.
                if (response.Updates.OriginalAsset is { DeletedAt: not null})
                {
                    readCache.RecordSoftDeletedAsset(response.Updates.OriginalAsset);
                }
                Logger.LogInformation("Created file: {Name}, assetId: {AssetId}, fnid: {FNID}", FileName, response.AssetId, FileIdentity.FileNodeId);
                AssetIdMappingRepository.SetWithContentType(FileIdentity.FileNodeId, response.AssetId, response.ContentType);
                FileNodeIdentityRepository.RecordFileAssetCreated(FileIdentity, new AssetUploadDetails { AssetId = response.AssetId, ContentType = response.ContentType });
                // Saved is set only after every repository has been updated, and it is what lets
                // dependent operations become ready to persist.
                Status = OperationStatus.Saved;
            }
            catch (Exception e)
            {
                // The failure is recorded against the file identity and the status is set to
                // Failed before the exception is rethrown to the caller.
                FileNodeIdentityRepository.RecordFileAssetException(FileIdentity, e);
                Status = OperationStatus.Failed;
                throw;
            }
        }

        public async Task ApplyPendingChangesToChildrenAsync(
            IFileNodeIdentity parentFileNodeIdentity,
            List<(string, IFileNodeIdentity)> children,
            Func<IFileNodeIdentity, Task<HashSet<IFileNodeIdentity>>> getVersionStack)
        {
            // Only listings of this operation's own parent are changed.
            if (!Equals(parentFileNodeIdentity, ParentFileNodeIdentity))
            {
                return;
            }
            var originalFileNodeIdentities = new HashSet<IFileNodeIdentity>();
            if (OriginalFileNode != null)
            {
                originalFileNodeIdentities = await getVersionStack(OriginalFileNode);
            }
            // Removes entries with the same name and every member of the original's version stack.
            // For example, [("a.txt", X), ("b", Y)] with FileName "a.txt" becomes [("b", Y)], and
            // then the new entry is appended.
            children.RemoveAll(it =>
                it.Item1 == FileName || originalFileNodeIdentities.Contains(it.Item2)
            );
            children.Add((FileName, FileIdentity));
        }

        public bool IsAntecedentOf(IFileNodeIdentity fileNodeIdentity)
        {
            // Compares FileNodeId values rather than identity objects, so it matches either the
            // parent or the created file.
            if (ParentFileNodeIdentity.FileNodeId == fileNodeIdentity.FileNodeId) { return true; }
            if (FileIdentity.FileNodeId == fileNodeIdentity.FileNodeId) { return true; }
            return false;
        }

        /// <summary>
        /// Returns null, so this operation supplies no resumable manifest.
        /// </summary>
        public IResumablePendingOpManifest? BuildResumableManifest() => null;
    }
}
