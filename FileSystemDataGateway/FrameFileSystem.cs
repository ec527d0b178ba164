/*
 * Serves a file system view of remote assets by merging what the asset fetcher returns with local
 * state: queued content and modified-time updates, resumable upload data, and pending metadata
 * operations. Nodes are resolved by identity or by path. By identity, a pending create wins;
 * otherwise the asset's version stack is fetched and overlaid with local state. By path, the
 * lookup walks down from the root one component at a time through FindInDirectoryAsync. Rename,
 * delete, symlink creation and symlink timestamps are checked against that merged view and then
 * only enqueued in pending operations, which later lookups read back. Reads and writes pass the
 * merged node and any local chunk manifest on to the file reader and writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Files;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.ResumableUploads;
using FileSystemSupport;
using FrameApi;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway;

/// <summary>
/// Holds no mutable state of its own, so every answer is rebuilt from the fetcher and repositories
/// on each call.
/// </summary>
public class FrameFileSystem(
    IAssetFetcher assetFetcher,
    FileReader fileReader,
    FileWriter fileWriter,
    IFileHandlesRepository fileHandlesRepository,
    IFileNodeChangeQueueRepository fileNodeChangeQueueRepository,
    IPendingOperations pendingOperations,
    IFileNodeIdentityRepository fileNodeIdentityRepo,
    IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepository,
    ILogger<FrameFileSystem> logger,
    IPlatformFileSafety platformFileSafety,
    IResumableAssetRepository resumableAssetRepository,
    DateTimeSupport.ITimeSource timeSource,
    FileSystemErrorsRepository fileSystemErrorsRepository)
    : IFileSystem
{
    /// <summary>
    /// These fields are set from four of the constructor parameters and refer to the same
    /// instances, so code below uses either the field or the parameter interchangeably.
    /// </summary>
    private readonly IAssetFetcher _assetFetcher = assetFetcher;
    private readonly IFileHandlesRepository _fileHandlesRepository = fileHandlesRepository;
    private readonly FileReader _fileReader = fileReader;
    private readonly FileWriter _fileWriter = fileWriter;

    // ─────────────────────────────────────────────── FileHandle ───────────────────────────────────────────────

    public IHardFileHandle OpenFile(IFileNodeIdentity fileNodeIdentity, string path, FileHandleAttributeData attribute = null)
    {
        // The handle stores the normalized path, the same form that the create and path lookup
        // methods work with.
        path = PathHelper.NormalizedFilePath(path);
        // TryGetFileNodeByIdentityAsync is passed as a delegate, so the repository resolves nodes
        // later through this class's merged view.
        return fileHandlesRepository.CreateForExistingFileNode(
            fileNodeIdentity,
            path,
            TryGetFileNodeByIdentityAsync,
            attribute
        );
    }

    public SymlinkFileHandle OpenSymlink(string rawPath, FileHandleAttributeData attribute = null)
    {
        // Symlink handles are built from the path alone, with no node identity.
        var path = PathHelper.NormalizedFilePath(rawPath);
        return fileHandlesRepository.CreateForExistingSymLinkFileNode(
            path,
            attribute
        );
    }

    // ─────────────────────────────────────────────── Writes / Reads ───────────────────────────────────────────────

    public Task<WriteResult> WriteAsync(IHardFileHandle fileHandle, FileNode fileNode,
        CancellablePointer cancellablePointer, ulong offset, int length)
    {
        // The manifest comes from a queued content update for this identity, or is null when none
        // is queued.
        var localManifest = GetLocalWritableChunkManifest(fileNode.FileNodeIdentity);
        return fileWriter.WriteAsync(fileHandle, fileNode, localManifest, cancellablePointer, offset, length);
    }

    public Task<WriteResult> TruncateAsync(IHardFileHandle fileHandle, FileNode fileNode, ulong size)
    {
        var localManifest = GetLocalWritableChunkManifest(fileNode.FileNodeIdentity);
        return fileWriter.TruncateAsync(fileHandle, fileNode, localManifest, size);
    }

    /// <summary>
    /// Returns the chunk manifest of the queued content update for the identity, or null if there
    /// is none.
    /// </summary>
    private WritableChunkManifest GetLocalWritableChunkManifest(IFileNodeIdentity fileNodeIdentity)
    {
        if (fileNodeChangeQueueRepository.TryGetAssetContentUpdates(fileNodeIdentity, out var assetContentUpdates))
        {
            return assetContentUpdates.ChunkManifest;
        }

        return null;
    }

    public async Task<ReadResult> ReadAsync(IHardFileHandle fileHandle, ulong offset, ulong length,
        CancellablePointer pointer)
    {
        // Going through the open-handle lookup means a server-side deletion is logged as an
        // AssetDeletedError against the path the handle was opened with.
        var fileNode = await TryGetFileNodeForOpenHandleAsync(fileHandle);
        if (fileNode == null)
        {
            return new ReadResult
            {
                Status = ReadStatus.NotFound,
                BytesTransferred = 0
            };
        }

        // The overlay order is: a queued content update sets size and manifest, then a resumable
        // manifest replaces the manifest, then a queued modified time. For example, with both a
        // queued update and a resumable manifest present, reads use the resumable manifest but
        // report the queued update's size.
        WritableChunkManifest? localChunkManifest = null;
        if (fileNodeChangeQueueRepository.TryGetAssetContentUpdates(fileHandle.FileNodeIdentity,
                out var assetContentUpdates))
        {
            // The node already went through ApplyPendingUpdatesToFileNode, where resumable
            // metadata set the size last; reapplying the queued size here makes the queued size
            // win for reads.
            fileNode = fileNode with { FileSize = assetContentUpdates.FileSize };

            localChunkManifest = assetContentUpdates.ChunkManifest;
        }

        // Checked after the queued update, so a resumable manifest overrides the queued one
        // whenever both exist.
        if (resumableAssetRepository.TryGetChunkManifest(fileHandle.FileNodeIdentity, out var resumableChunkManifest))
        {
            localChunkManifest = resumableChunkManifest;
        }

        if (fileNodeChangeQueueRepository.TryGetLastModifiedAt(fileHandle.FileNodeIdentity,
                out var lastModifiedAt))
        {
            fileNode = fileNode with { LastModifiedAt = lastModifiedAt.Value };
        }

        return await _fileReader.ReadAsync(fileNode, localChunkManifest, offset, length, pointer);
    }

    // ─────────────────────────────────────────────── Metadata: Stat, Create, List ───────────────────────────────────────────────

    public IFileNodeIdentity GetRootFileNodeIdentity()
    {
        // The root identity is looked up again from the root asset's id on every call.
        var rootAsset = _assetFetcher.GetRootAsset();
        return fileNodeIdentityRepo.GetOrAddForAssetId(rootAsset.Id);
    }

    public async Task<List<FileNode>> ListDirectoryChildrenAsync(IFileNodeIdentity parentFileNodeIdentity,
        CancellationToken token = default)
    {
        // A parent that is missing or is not a directory yields an empty list rather than an
        // error.
        var parentFileNode = await TryGetFileNodeByIdentityAsync(parentFileNodeIdentity, token);
        if (parentFileNode == null || !parentFileNode.IsDirectory)
        {
            return [];
        }

        // The lambda that lists server children is handed to pending operations, not run here, and
        // pending operations merge their queued changes into its result.
        var pendingOperationChildrenUpdates = await pendingOperations.ApplyPendingChangesToChildrenAsync(
            parentFileNodeIdentity,
            async () =>
            {
                // An identity without an asset id contributes no server children.
                if (!parentFileNodeIdentity.TryGetAssetId(out var assetId))
                {
                    return [];
                }

                var serverStacks = await _assetFetcher.ListDirectoryChildrenAsync(assetId, token);

                // Each server entry is a stack of versions, and only its first element supplies
                // the child's name and identity.
                return serverStacks.Select(stack =>
                        new ValueTuple<string, IFileNodeIdentity>(stack[0].Name,
                            fileNodeIdentityRepo.GetOrAddForAssetId(stack[0].Id))
                    )
                    .ToList();
            },
            token);

        // Children are resolved concurrently through the merged view; the name from the merged
        // list replaces the node's own name, and unresolved nodes come back as null.
        var pendingNodes = await Task.WhenAll(pendingOperationChildrenUpdates
            .Select(async kvp =>
            {
                var (name, identity) = kvp;
                var baseNode = await TryGetFileNodeByIdentityAsync(identity, token);
                if (baseNode == null)
                {
                    return null;
                }

                return baseNode with { FileName = name };
            }));

        // Entries sharing a name collapse to one: a node with local changes beats one without,
        // then the latest UpdatedAt wins. For example, if two server assets are both named a.txt
        // and neither has local changes, the one updated later is listed.
        return pendingNodes
            .TrySelect(it => it)
            .GroupBy(node => node.FileName)
            .Select(group => group.OrderByDescending(node => node.HasLocalChanges ? 1 : 0)
                .ThenByDescending(node => node.UpdatedAt).First())
            .ToList();
    }

    /// <summary>
    /// Overlays local state on every version, then takes the first version that is not hidden, but
    /// gives it the first version's name. For example, versions [v2 still uploading, v1 done]
    /// return v1's data under v2's name. Returns null when every version is hidden.
    /// </summary>
    private FileNode ApplyPendingUpdates(VersionedFileNodes frameChildEntry)
    {
        var allFileNodes = frameChildEntry.Versions
            .Select(ApplyPendingUpdatesToFileNode)
            .ToList();

        var visibleFileNode = allFileNodes.FirstOrDefault(fileNode => !ShouldHideFileNode(fileNode));
        if (visibleFileNode == null)
        {
            return null;
        }

        return visibleFileNode with
        {
            FileName = allFileNodes.First().FileName
        };
    }

    /// <summary>
    /// Only a version that is still uploading remotely and is not a lock file is hidden; a null
    /// node counts as visible.
    /// </summary>
    private static bool ShouldHideFileNode(FileNode fileNode)
    {
        return fileNode != null && fileNode.IsRemoteUploading && !fileNode.IsLockFile;
    }

    /// <summary>
    /// Each overlay step overrides fields set by earlier ones: the content update, then the
    /// modified time, then resumable metadata, then pending operations. So resumable size and time
    /// beat queued values. Local content or resumable data also clears IsRemoteUploading, which
    /// keeps such versions visible in ApplyPendingUpdates.
    /// </summary>
    private FileNode ApplyPendingUpdatesToFileNode(FileNode fileNode)
    {
        if (fileNodeChangeQueueRepository.TryGetAssetContentUpdates(fileNode.FileNodeIdentity, out var assetContentUpdates))
        {
            fileNode = fileNode with
            {
                FileSize = assetContentUpdates.FileSize,
                IsRemoteUploading = false,
                HasLocalChanges = true
            };
        }

        if (fileNodeChangeQueueRepository.TryGetLastModifiedAt(fileNode.FileNodeIdentity, out var lastModifiedAt))
        {
            fileNode = fileNode with
            {
                LastModifiedAt = lastModifiedAt.Value,
                HasLocalChanges = true
            };
        }

        if (resumableAssetRepository.TryGetMetadata(fileNode.FileNodeIdentity, out var resumableAssetMetadata))
        {
            fileNode = fileNode with
            {
                FileSize = resumableAssetMetadata.FileSize,
                LastModifiedAt = resumableAssetMetadata.LastModified,
                IsRemoteUploading = false,
                HasLocalChanges = true
            };
        }

        fileNode = pendingOperations.ApplyPendingChangesToFileNode(fileNode);
        return fileNode;
    }

    public async Task<(MetadataOperationResult, FileNode, IHardFileHandle)> TryCreateFileAsync(string rawPath)
    {
        // Invalid paths are recorded with the raw path as the caller gave it, not the normalized
        // form.
        var normalizedPath = PathHelper.NormalizedFilePath(rawPath);

        if (!platformFileSafety.IsPathSafeForWrites(normalizedPath))
        {
            fileSystemErrorsRepository.Add(new FileSystemError
            {
                Type = FileSystemErrorType.CreateErrorInvalidPath,
                Path = rawPath,
                Date = timeSource.UtcNow()
            });

            return (MetadataOperationResult.InvalidPath, null, null);
        }

        var destinationParentFolderPath = PathHelper.GetParentPathAndFileName(normalizedPath).parentPath;
        var destinationParentFileNode = await TryGetFileNodeByPathAsync(destinationParentFolderPath);
        // The parent must exist and have a hard edge destination; a null parent also fails this
        // pattern test.
        if (destinationParentFileNode?.EdgeDestination is not HardEdgeDestination)
        {
            return (MetadataOperationResult.ParentDirectoryDoesNotExist, null, null);
        }

        // When pending operations exist, this lookup goes through the merged listing, so a node
        // that is still only pending locally also counts as existing.
        var existingFileNode = await TryGetFileNodeByPathAsync(normalizedPath);
        if (existingFileNode != null)
        {
            return (MetadataOperationResult.FileAlreadyExists, null, null);
        }

        // The repository builds both the handle and the node, and receives
        // TryGetFileNodeByIdentityAsync for its later lookups.
        var (fileHandle, fileNode) = await fileHandlesRepository.CreateForNewFileAsync(
            destinationParentFileNode.FileNodeIdentity,
            normalizedPath,
            TryGetFileNodeByIdentityAsync
        );

        return (MetadataOperationResult.Success, fileNode, fileHandle);
    }

    public async Task<(MetadataOperationResult, FileNode, IHardFileHandle)> TryCreateDirectoryAsync(string rawPath)
    {
        var normalizedPath = PathHelper.NormalizedFilePath(rawPath);
        if (!platformFileSafety.IsPathSafeForWrites(normalizedPath))
        {
            fileSystemErrorsRepository.Add(new FileSystemError
            {
                Type = FileSystemErrorType.CreateErrorInvalidPath,
                Path = rawPath,
                Date = timeSource.UtcNow()
            });

            return (MetadataOperationResult.InvalidPath, null, null);
        }

        var destinationParentFolderPath = PathHelper.GetParentPathAndFileName(normalizedPath).parentPath;
        var destinationParentFileNode = await TryGetFileNodeByPathAsync(destinationParentFolderPath);
        // Unlike file creation, this check only requires the parent to resolve to an identity, not
        // to have a hard edge destination.
        if (destinationParentFileNode?.FileNodeIdentity == null)
        {
            return (MetadataOperationResult.ParentDirectoryDoesNotExist, null, null);
        }

        var existingFileNode = await TryGetFileNodeByPathAsync(normalizedPath);
        if (existingFileNode != null)
        {
            return (MetadataOperationResult.FileAlreadyExists, null, null);
        }

        // The directory counterpart in the repository is synchronous, so there is nothing to await
        // here.
        var (fileHandle, fileNode) = fileHandlesRepository.CreateForNewDirectory(
            destinationParentFileNode.FileNodeIdentity,
            normalizedPath,
            TryGetFileNodeByIdentityAsync
        );

        return (MetadataOperationResult.Success, fileNode, fileHandle);
    }

    public async Task<MetadataOperationResult> TryCreateSymLinkAsync(SymlinkSource source, string pathToSymlink)
    {
        // we must await the delete
        await DeleteAsync(pathToSymlink);

        // Any node already at this path has been queued for deletion above; if the path is absent,
        // that delete did nothing.
        pathToSymlink = PathHelper.NormalizedFilePath(pathToSymlink);

        var parentPath = PathHelper.GetParentPathAndFileName(pathToSymlink).parentPath;
        var parent = await TryGetFileNodeByPathAsync(parentPath);
        if (parent?.EdgeDestination is not HardEdgeDestination parentDestination)
        {
            return MetadataOperationResult.ParentDirectoryDoesNotExist;
        }

        // The new identity has no uploaded asset yet, and the create is only enqueued, so Success
        // means the operation was queued.
        var pendingFile = fileNodeIdentityRepo.CreateForUploadingFile();
        var fileName = Path.GetFileName(pathToSymlink);
        pendingOperations.EnqueueCreateSymlink(pathToSymlink, source, pendingFile, parentDestination.FileNodeIdentity,
            fileName, null);

        return MetadataOperationResult.Success;
    }

    /// <returns>key: filenodeIdentity, value: filenode</returns>
    public async Task<IDictionary<IFileNodeIdentity, FileNode>> TryGetFileNodesAsync(
        HashSet<IFileNodeIdentity> fileNodeIdentities)
    {
        // Identities that fail to resolve map to null rather than being left out; the lookups run
        // one after another.
        var fileNodesByIdentity = new Dictionary<IFileNodeIdentity, FileNode>();

        foreach (var fileNodeIdentity in fileNodeIdentities)
        {
            var fileNode = await TryGetFileNodeByIdentityAsync(fileNodeIdentity);
            fileNodesByIdentity.TryAdd(fileNodeIdentity, fileNode);
        }

        return fileNodesByIdentity;
    }

    public async Task<FileNode> FindInDirectoryAsync(IFileNodeIdentity parentFileNodeIdentity, string fileName,
        CancellationToken token = default)
    {
        // The fast path runs only when nothing is pending and the parent has an asset id: the
        // server is asked by name instead of listing all children. Otherwise the full listing with
        // pending changes merged in is used.
        if (pendingOperations.Count == 0 && parentFileNodeIdentity.TryGetAssetId(out var parentAssetId))
        {
            var parentFileNode = await TryGetFileNodeByIdentityAsync(parentFileNodeIdentity, token);
            if (parentFileNode == null || !parentFileNode.IsDirectory)
            {
                return null;
            }

            var assetsWithName = await _assetFetcher.TryGetAssetsByNameAsync(parentAssetId, fileName, token);

            if (assetsWithName is null || assetsWithName.Count <= 0)
            {
                return null;
            }

            // Uses the same ranking as ListDirectoryChildrenAsync: local changes first, then the
            // latest UpdatedAt.
            var mostRelevantFileNode = (await Task.WhenAll(
                assetsWithName.Select(asset =>
                {
                    var identity = fileNodeIdentityRepo.GetOrAddForAssetId(asset.Id);
                    return TryGetFileNodeByIdentityAsync(identity, token);
                })))
                .TrySelect(node => node)
                .OrderByDescending(node => node.HasLocalChanges ? 1 : 0)
                .ThenByDescending(node => node.UpdatedAt)
                .FirstOrDefault();

            return mostRelevantFileNode;
        }

        // String == is an ordinal, case-sensitive comparison, so names must match exactly.
        var children = await ListDirectoryChildrenAsync(parentFileNodeIdentity, token);
        return children.FirstOrDefault(it => it.FileName == fileName);
    }

    public async Task<(MetadataOperationResult, FileNode)> SetModifiedTimeAsync(IHardFileHandle fileHandle,
        DateTimeOffset modifiedTime)
    {
        // A missing node, including one the server reports as deleted (which is logged), is
        // reported as InvalidPath.
        var fileNode = await TryGetFileNodeForOpenHandleAsync(fileHandle);
        if (fileNode == null)
        {
            return (MetadataOperationResult.InvalidPath, null);
        }

        // The handle records the new time, and the returned node is a copy carrying the UTC time
        // rather than a fresh lookup.
        await fileHandle.UpdateLastModifiedAtAsync(modifiedTime);

        fileNode = fileNode with
        {
            LastModifiedAt = modifiedTime.UtcDateTime
        };

        return (MetadataOperationResult.Success, fileNode);
    }

    public async Task<MetadataOperationResult> TrySetSymLinkLastModifiedAsync(string destinationTargetPath,
        DateTimeOffset modifiedTime)
    {
        // This only checks that the target exists; the timestamp change is enqueued, not applied.
        var fileNode = await TryGetFileNodeByPathAsync(destinationTargetPath);
        if (fileNode == null)
        {
            return MetadataOperationResult.InvalidPath;
        }

        pendingOperations.EnqueueSetLastModifiedAt(destinationTargetPath, modifiedTime, fileNode.FileNodeIdentity, null);

        return MetadataOperationResult.Success;
    }

    public async Task<MetadataOperationResult> RenameAsync(string originalPath, string rawNewPath)
    {
        originalPath = PathHelper.NormalizedFilePath(originalPath);
        var newPath = PathHelper.NormalizedFilePath(rawNewPath);

        // Renaming a path onto itself succeeds before any other check runs.
        if (originalPath == newPath)
        {
            return MetadataOperationResult.Success;
        }


        if (PathHelper.IsRootDirectory(originalPath) || PathHelper.IsRootDirectory(newPath))
        {
            return MetadataOperationResult.InvalidPath;
        }

        if (!platformFileSafety.IsPathSafeForWrites(newPath))
        {
            fileSystemErrorsRepository.Add(new FileSystemError
            {
                Type = FileSystemErrorType.RenameErrorInvalidPath,
                Path = rawNewPath,
                Date = timeSource.UtcNow()
            });

            return MetadataOperationResult.InvalidPath;
        }

        var sourceFileNode = await TryGetFileNodeByPathAsync(originalPath);
        // The source must resolve and have a parent identity; nodes built from an asset with no
        // parent folder have none.
        if (sourceFileNode?.ParentFileNodeIdentity == null)
        {
            return MetadataOperationResult.InvalidPath;
        }

        // A null directory name means there is no parent to move into.
        var destinationParentPath = Path.GetDirectoryName(newPath);
        if (destinationParentPath == null)
        {
            return MetadataOperationResult.InvalidPath;
        }

        var destinationParentNode = await TryGetFileNodeByPathAsync(destinationParentPath);
        if (destinationParentNode == null)
        {
            return MetadataOperationResult.ParentDirectoryDoesNotExist;
        }

        var destinationFileName = Path.GetFileName(newPath)!;

        var existingDestination = await TryGetFileNodeByPathAsync(newPath);
        // A file renamed onto an existing non-directory, or onto a free name, passes the
        // destination's identity for replacement, which is null when nothing is there. A directory
        // source or a directory destination passes null. For example, a.txt onto an existing b.txt
        // passes b.txt's identity, while a.txt onto folder b passes null.
        var shouldDeleteExisting = sourceFileNode is { IsDirectory: false } &&
                                   (existingDestination is not { IsDirectory: true });

        pendingOperations.EnqueueRename(originalPath, sourceFileNode.FileNodeIdentity,
            sourceFileNode.ParentFileNodeIdentity, sourceFileNode.FileName,
            destinationParentNode.FileNodeIdentity, destinationFileName,
            shouldDeleteExisting ? existingDestination?.FileNodeIdentity : null,
            null
        );

        return MetadataOperationResult.Success;
    }

    public async Task DeleteAsync(string filePath)
    {
        // The root is never deleted and the call returns silently; a node that is missing or has
        // no parent also enqueues nothing.
        if (PathHelper.IsRootDirectory(filePath))
        {
            return;
        }

        var fileNode = await TryGetFileNodeByPathAsync(filePath);
        if (fileNode?.ParentFileNodeIdentity != null)
        {
            pendingOperations.EnqueueDelete(filePath,
                fileNode.FileNodeIdentity,
                fileNode.ParentFileNodeIdentity,
                fileNode.FileName,
                fileNode.IsDirectory,
                null
            );
        }
    }

    /// <summary>
    /// Resolves one component at a time from the root. For example, "docs/a.txt" finds "docs" under
    /// the root, then "a.txt" under docs. The root itself is returned as built from the root asset,
    /// without the pending overlay.
    /// </summary>
    public async Task<FileNode> TryGetFileNodeByPathAsync(string path,
        CancellationToken token = default)
    {
        path = PathHelper.NormalizedFilePath(path);
        var rootFrameFolder = BuildFileNode(_assetFetcher.GetRootAsset());
        if (PathHelper.IsRootDirectory(path)) return rootFrameFolder;

        var pathComponents = path.Split("/").ToList();
        // Walk the path tree
        var currentFolder = rootFrameFolder.FileNodeIdentity;
        for (var i = 0; i < pathComponents.Count; i++)
        {
            var pathComponent = pathComponents[i];
            var isLast = i == pathComponents.Count - 1;
            // Each step goes through FindInDirectoryAsync, so the same-name ranking and pending
            // changes apply at every level of the path.
            var child = await FindInDirectoryAsync(currentFolder, pathComponent, token);
            if (child == null)
            {
                return null;
            }

            if (isLast)
            {
                // Only the final node gets ApplyPendingUpdatesToFileNode here, on top of the
                // overlay its identity lookup already applied.
                return ApplyPendingUpdatesToFileNode(child);
            }

            currentFolder = child.FileNodeIdentity;
        }

        return null;
    }

    public Task<FileNode> TryGetFileNodeByIdentityAsync(IFileNodeIdentity identity,
        CancellationToken token = default)
    {
        return TryGetFileNodeCoreAsync(identity, token: token);
    }

    public Task<FileNode> TryGetFileNodeForOpenHandleAsync(IHardFileHandle handle,
        CancellationToken token = default)
    {
        // Same as the identity lookup, but a server-reported deletion also logs an
        // AssetDeletedError with the path the handle was opened with.
        return TryGetFileNodeCoreAsync(
            handle.FileNodeIdentity,
            onDeleted: () =>
            {
                fileSystemErrorsRepository.Add(new FileSystemError
                {
                    Type = FileSystemErrorType.AssetDeletedError,
                    Path = handle.PathWhenOpened,
                    Date = timeSource.UtcNow()
                });
            },
            token: token
        );
    }

    private async Task<FileNode> TryGetFileNodeCoreAsync(IFileNodeIdentity identity, Action onDeleted = null,
        CancellationToken token = default)
    {
        // A pending create is served straight from pending operations, with no server fetch.
        var pendingCreateFilenode = pendingOperations.TryGetPendingCreateFileNode(identity);
        if (pendingCreateFilenode != null)
        {
            return ApplyPendingUpdates(new VersionedFileNodes([pendingCreateFilenode]));
        }

        // An identity with no asset id and no pending create cannot be resolved.
        if (!identity.TryGetAssetId(out var assetId))
        {
            return null;
        }

        var versionStackResult = await _assetFetcher.TryGetVersionStackAsync(assetId, token);
        switch (versionStackResult)
        {
            case VersionStackResult.Found found:
                // Every version in the stack becomes a FileNode, and ApplyPendingUpdates then
                // picks the visible one.
                var versions = found.VersionStack.Select(BuildFileNode);
                return ApplyPendingUpdates(new VersionedFileNodes(versions));
            case VersionStackResult.Deleted:
                onDeleted?.Invoke();
                return null;
            // Any result other than Found or Deleted also yields null, without calling onDeleted.
            default:
                return null;
        }
    }

    /// <summary>
    /// Maps one asset to a FileNode, getting identities for the asset and its parent folder. An
    /// asset without a parent folder id gets a null parent identity, which makes RenameAsync and
    /// DeleteAsync refuse it.
    /// </summary>
    private FileNode BuildFileNode(FrameAsset asset)
    {
        var selfNodeIdentity = fileNodeIdentityRepo.GetOrAddForAssetId(asset.Id);
        IFileNodeIdentity parentNodeIdentity = null;
        if (asset.ParentFolderId != null)
        {
            parentNodeIdentity = fileNodeIdentityRepo.GetOrAddForAssetId(asset.ParentFolderId);
        }

        if (asset.IsFolder)
        {
            // Folder nodes carry no size, lock-file flag or symlink source; LastModifiedAt falls
            // back to UpdatedAt.
            return new FileNode
            {
                ParentFileNodeIdentity = parentNodeIdentity,
                FileNodeIdentity = selfNodeIdentity,
                FileName = asset.Name,
                CreatedAt = asset.CreatedAt,
                UpdatedAt = asset.UpdatedAt,
                LastModifiedAt = asset.LastModifiedAt ?? asset.UpdatedAt,
                IsRemoteUploading = asset.IsUploading(),
                IsDirectory = true
            };
        }

        // An unparseable metadata asset is still returned as a node; only a warning is logged.
        if (asset.OpaqueMetadata is OpaqueMetadataWrapper.Unparseable)
        {
            logger.LogWarning("OpaqueMetadata is unparseable for fnid:{}", selfNodeIdentity.FileNodeId);
        }

        // The encryption key is set or queued only for non-empty assets whose status is not
        // "created" and whose metadata parsed. Because this runs inside node building, every
        // lookup that builds a node can trigger it.
        if (asset.Size != 0 && asset.Status != "created" &&
            asset.OpaqueMetadata is not OpaqueMetadataWrapper.Unparseable)
        {
            encryptionKeyRepository.SetOrEnqueueGenerationForIdentity(selfNodeIdentity, asset.EncryptionMetadata?.Key);
        }

        return new FileNode
        {
            ParentFileNodeIdentity = parentNodeIdentity,
            FileNodeIdentity = selfNodeIdentity,
            FileName = asset.Name,
            CreatedAt = asset.CreatedAt,
            UpdatedAt = asset.UpdatedAt,
            LastModifiedAt = asset.LastModifiedAt ?? asset.UpdatedAt,
            FileSize = asset.Size,
            IsRemoteUploading = asset.IsUploading(),
            IsLockFile = asset.IsLockFile(),
            SymlinkSource = asset.SymlinkSource == null ? null : new SymlinkSource
            {
                SourcePath = asset.SymlinkSource.SourcePath,
                IsRootedAtVolume = asset.SymlinkSource.IsRooted
            },
            IsDirectory = false
        };
    }

}
