/*
 * Turns persisted pending-op manifests back into queued operations on IPendingOperations.
 * TryReplay checks the manifest id against an in-memory set, then picks a per-kind method by the
 * manifest's runtime type. Each method maps the manifest's node ids to IFileNodeIdentity objects
 * through TryResolveIdentity and, if every required one resolves, calls the matching Enqueue
 * method with a PendingOpReplayInfo carrying the manifest's id and timestamp. An unresolved id, an
 * unknown manifest type or a thrown exception is logged and reported as Failed.
 */
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed class ResumablePendingOpReplayer
  : IResumablePendingOpReplayer
{
    private readonly IPendingOperations _pendingOperations;
    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepository;
    private readonly IAssetIdMappingRepository _assetIdMappingRepository;
    private readonly ILogger<ResumablePendingOpReplayer> _logger;
    
    /// <summary>
    /// Ids of every manifest passed to TryReplay on this instance, whether its replay succeeded or
    /// not; held only in memory, so each new replayer starts empty.
    /// </summary>
    private readonly HashSet<string> _replayedOpIds;

    public ResumablePendingOpReplayer(
      IPendingOperations pendingOperations,
      IFileNodeIdentityRepository fileNodeIdentityRepository,
      IAssetIdMappingRepository assetIdMappingRepository,
      ILogger<ResumablePendingOpReplayer> logger)
    {
        _pendingOperations = pendingOperations;
        _fileNodeIdentityRepository = fileNodeIdentityRepository;
        _assetIdMappingRepository = assetIdMappingRepository;
        _logger = logger;
        _replayedOpIds = [];
    }
    
    public ReplayResult TryReplay(IResumablePendingOpManifest manifest)
    {
        // The id is recorded before replay is attempted, so a manifest that fails or throws is
        // still reported as AlreadyReplayed if offered again, and this instance never enqueues the
        // same manifest twice.
        if (!_replayedOpIds.Add(manifest.Id))
        {
            return ReplayResult.AlreadyReplayed;
        }

        try
        {
            // The same id and timestamp are passed to whichever Enqueue call this manifest leads
            // to.
            var replayInfo = new PendingOpReplayInfo 
            { 
                Id = manifest.Id,
                Timestamp = manifest.Timestamp,
            };

            // Dispatch is by concrete record type; a ResumableUploadManifest is replayed as a file
            // creation without an asset. Any other type reaches the last arm, which logs and
            // yields false, so TryReplay returns Failed.
            var success = manifest switch
            {
                ResumableUploadManifest m => TryReplayAssetlessCreate(m, replayInfo),
                ResumableCreateDirectoryOpManifest m => TryReplayCreateDirectory(m, replayInfo),
                ResumableCreateSymlinkOpManifest m => TryReplayCreateSymlink(m, replayInfo),
                ResumableRenameOpManifest m => TryReplayRename(m, replayInfo),
                ResumableDeleteOpManifest m => TryReplayDelete(m, replayInfo),
                ResumableSetLastModifiedAtOpManifest m => TryReplaySetLastModifiedAt(m, replayInfo),
                _ => LogAndReturnFalse(manifest),
            };
            return success ? ReplayResult.Replayed : ReplayResult.Failed;
        }
        catch (Exception ex)
        {
            // Exceptions from resolution or enqueueing are logged with the manifest's kind and
            // path and reported as Failed instead of reaching the caller.
            _logger.LogError(
              ex,
              "Failed to replay pending-op manifest {Id} ({Kind}) for {Path}; dropping it",
              manifest.Id,
              manifest.GetType().Name,
              manifest.PathWhenOpened);
            return ReplayResult.Failed;
        }
    }

    private bool LogAndReturnFalse(IResumablePendingOpManifest manifest)
    {
        _logger.LogError(
          "Invalid pending op manifest {ResumablePendingOpManifestName}: {Name}",
          nameof(IResumablePendingOpManifest),
          manifest.GetType().Name);
        return false;
    }

    /// <summary>
    /// Recreates a file node from an upload manifest with no asset attached and queues its creation
    /// under the resolved parent. The original node id is optional: when null the create is queued
    /// with a null original identity, but when set and unresolvable the whole replay fails.
    /// </summary>
    private bool TryReplayAssetlessCreate(
      ResumableUploadManifest manifest,
      PendingOpReplayInfo replayInfo)
    {
        // The new identity is built from the manifest's node id before the parent is looked up, so
        // this call is made even when the method then returns false.
        var creatingFileNode = _fileNodeIdentityRepository
          .CreateForResumableFileWithoutAsset(manifest.FileNodeId);

        if (!TryResolveParent(manifest.ParentFileNodeId, manifest.Id, out var parent))
        {
            return false;
        }

        IFileNodeIdentity? originalIdentity = null;
        if (manifest.OriginalFileNodeId is not null
          && !TryResolveIdentity(manifest.OriginalFileNodeId, out originalIdentity))
        {
            LogUnresolved(manifest.Id, "Original", manifest.OriginalFileNodeId);
            return false;
        }
        _pendingOperations.EnqueueCreateFile(
          manifest.PathWhenOpened,
          creatingFileNode,
          parent,
          manifest.FileName,
          originalIdentity,
          manifest.OriginalAssetIdIsZeroBytes,
          replayInfo);

        return true;
    }

    /// <summary>
    /// Same pattern as the assetless file create, but builds a directory identity and needs only
    /// the parent to resolve.
    /// </summary>
    private bool TryReplayCreateDirectory(
      ResumableCreateDirectoryOpManifest manifest,
      PendingOpReplayInfo replayInfo)
    {
        var creatingDirectory = _fileNodeIdentityRepository
          .CreateForResumableDirectoryWithoutAsset(manifest.FileNodeId);

        if (!TryResolveParent(manifest.ParentFileNodeId, manifest.Id, out var parent))
        {
            return false;
        }

        _pendingOperations.EnqueueCreateDirectory(
          manifest.PathWhenOpened,
          creatingDirectory,
          parent,
          manifest.FolderName,
          replayInfo);

        return true;
    }

    /// <summary>
    /// A symlink gets a file identity, not a directory one; the manifest's source path and
    /// volume-rooted flag are repackaged as a SymlinkSource.
    /// </summary>
    private bool TryReplayCreateSymlink(
      ResumableCreateSymlinkOpManifest manifest,
      PendingOpReplayInfo replayInfo)
    {
        var creatingSymlink = _fileNodeIdentityRepository
          .CreateForResumableFileWithoutAsset(manifest.FileNodeId);

        if (!TryResolveParent(manifest.ParentFileNodeId, manifest.Id, out var parent))
        {
            return false;
        }

        var symlinkSource = new SymlinkSource
        {
            SourcePath = manifest.SymlinkSourcePath,
            IsRootedAtVolume = manifest.SymlinkIsRootedAtVolume,
        };

        _pendingOperations.EnqueueCreateSymlink(
          manifest.PathWhenOpened,
          symlinkSource,
          creatingSymlink,
          parent,
          manifest.FileName,
          replayInfo);

        return true;
    }

    /// <summary>
    /// Needs three identities, the moved node, its old parent and its new parent, resolved in that
    /// order; the first that fails stops the replay and is the only one logged. The original node
    /// id is optional, as in the file create.
    /// </summary>
    private bool TryReplayRename(
      ResumableRenameOpManifest manifest,
      PendingOpReplayInfo replayInfo)
    {
        if (!TryResolveIdentity(manifest.FileNodeId, out var fileNode))
        {
            LogUnresolved(manifest.Id, "FileNode", manifest.FileNodeId);
            return false;
        }

        if (!TryResolveIdentity(manifest.SourceParentFileNodeId, out var parent))
        {
            LogUnresolved(manifest.Id, "SourceParent", manifest.SourceParentFileNodeId);
            return false;
        }

        if (!TryResolveIdentity(manifest.DestinationParentFileNodeId, out var newParent))
        {
            LogUnresolved(manifest.Id, "DestinationParent", manifest.DestinationParentFileNodeId);
            return false;
        }

        IFileNodeIdentity? originalIdentity = null;
        if (manifest.OriginalFileNodeId is not null
          && !TryResolveIdentity(manifest.OriginalFileNodeId, out originalIdentity))
        {
            LogUnresolved(manifest.Id, "Original", manifest.OriginalFileNodeId);
            return false;
        }

        _pendingOperations.EnqueueRename(
          manifest.PathWhenOpened,
          fileNode,
          parent,
          manifest.OldName,
          newParent,
          manifest.NewName,
          originalIdentity,
          replayInfo);

        return true;
    }

    /// <summary>
    /// Unlike the create methods, the deleted node is not built here but must already resolve
    /// through TryResolveIdentity, and so must its parent.
    /// </summary>
    private bool TryReplayDelete(
      ResumableDeleteOpManifest manifest,
      PendingOpReplayInfo replayInfo)
    {
        if (!TryResolveIdentity(manifest.FileNodeId, out var fileNode))
        {
            LogUnresolved(manifest.Id, "FileNode", manifest.FileNodeId);
            return false;
        }

        if (!TryResolveParent(manifest.ParentFileNodeId, manifest.Id, out var parent))
        {
            return false;
        }

        _pendingOperations.EnqueueDelete(
          manifest.PathWhenOpened,
          fileNode,
          parent,
          manifest.FileName,
          manifest.IsDirectory,
          replayInfo);

        return true;
    }

    /// <summary>
    /// Only the node itself needs resolving; the new timestamp is passed through unchanged.
    /// </summary>
    private bool TryReplaySetLastModifiedAt(
      ResumableSetLastModifiedAtOpManifest manifest,
      PendingOpReplayInfo replayInfo)
    {
        if (!TryResolveIdentity(manifest.FileNodeId, out var fileNode))
        {
            LogUnresolved(manifest.Id, "FileNode", manifest.FileNodeId);
            return false;
        }

        _pendingOperations.EnqueueSetLastModifiedAt(
          manifest.PathWhenOpened,
          manifest.LastModifiedAt,
          fileNode,
          replayInfo);

        return true;
    }

    /// <summary>
    /// Wraps TryResolveIdentity and logs with the role "Parent" on failure, so callers only need to
    /// return false.
    /// </summary>
    private bool TryResolveParent(
      string parentFileNodeId,
      string opId,
      [NotNullWhen(true)] out IFileNodeIdentity? parent)
    {
        if (TryResolveIdentity(parentFileNodeId, out parent))
        {
            return true;
        }

        LogUnresolved(opId, "Parent", parentFileNodeId);
        return false;
    }

    /// <summary>
    /// Resolves a node id in two steps. If the id maps to an asset id, the identity for that asset
    /// is fetched or created and the lookup succeeds, so a mapped id never reaches the second step.
    /// Otherwise the repository is asked for an identity registered under the node id itself. A
    /// null id, or one found by neither step, yields false with identity set to null.
    /// </summary>
    private bool TryResolveIdentity(
      string fileNodeId,
      [NotNullWhen(true)] out IFileNodeIdentity? identity)
    {
        if (fileNodeId is not null)
        {
            var assetId = _assetIdMappingRepository.FindAssetId(fileNodeId);
            if (assetId is not null)
            {
                identity = _fileNodeIdentityRepository.GetOrAddForAssetId(assetId);
                return true;
            }
        }
        
        if (fileNodeId is not null
          && _fileNodeIdentityRepository.TryGetByFileNodeId(fileNodeId, out identity))
        {
            return true;
        }

        identity = null;
        return false;
    }

    /// <summary>
    /// Shared log for every resolution failure; role names which reference could not be resolved:
    /// FileNode, Parent, SourceParent, DestinationParent or Original.
    /// </summary>
    private void LogUnresolved(string id, string role, string fileNodeId)
    {
        _logger.LogError(
          "Cannot resolve {Role} identity for replay (OpId={Id}, FileNodeId={FileNodeId}",
          role,
          id,
          fileNodeId);
    }
}
