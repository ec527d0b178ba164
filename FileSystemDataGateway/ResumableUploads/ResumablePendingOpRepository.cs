/*
 * stores pending metadata operations as encrypted JSON manifests under an "ops" folder in the disk
 * cache, one subfolder per file node, each file named from account id, project id and operation
 * id. Enqueue and EnqueueDelete only post to a background queue, and the queue applies each
 * operation through ApplyDiskOperationAsync, which records asset-id mappings for the referenced
 * identities before writing the manifest. Reads search the whole ops tree, decrypt each file with
 * the root key and choose the concrete manifest type from its "Type" field. DeleteAllAsync drains
 * the queue before scanning, so queued writes are finished before it deletes.
 */
using System.Text;
using Concurrency;
using DiskSupport;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed class ResumablePendingOpRepository : IResumablePendingOpRepository, IAsyncDisposable
{
    private readonly DriveConfig _driveConfig;
    private readonly IL1CacheConfigProvider _cacheConfigProvider;
    private readonly IDiskOperations _diskOperations;
    private readonly IRootEncryptionKeyProvider _rootEncryptionKeyProvider;
    private readonly IAssetIdMappingRepository _assetIdMappingRepository;
    private readonly ILogger<ResumablePendingOpRepository> _logger;

    /// <summary>
    /// every persist and delete goes through this queue, and the queue hands each item to
    /// ApplyDiskOperationAsync.
    /// </summary>
    private readonly ConcurrentQueueChannel<DiskOperation> _writeQueue;
    /// <summary>
    /// makes DisposeAsync a one-shot: once the flag is set, later calls return at once.
    /// </summary>
    private readonly ThreadSafeFlag _isDisposed = new ThreadSafeFlag();

    /// <summary>
    /// matches every manifest of this account and project in any file-node folder; for account "a"
    /// and project "p" it gives "a_p_*.json".
    /// </summary>
    public static string ManifestSearchPattern(string accountId, string projectId) => $"{accountId}_{projectId}_*.json";

    /// <summary>
    /// true while at least one persist or delete is still waiting in the queue.
    /// </summary>
    public bool HasManifestWritesEnqueued => _writeQueue.Count > 0;

    public ResumablePendingOpRepository(
        DriveConfig driveConfig,
        IL1CacheConfigProvider cacheConfigProvider,
        IDiskOperations diskOperations,
        IRootEncryptionKeyProvider rootEncryptionKeyProvider,
        IAssetIdMappingRepository assetIdMappingRepository,
        ILogger<ResumablePendingOpRepository> logger)
    {
        _driveConfig = driveConfig;
        _cacheConfigProvider = cacheConfigProvider;
        _diskOperations = diskOperations;
        _rootEncryptionKeyProvider = rootEncryptionKeyProvider;
        _assetIdMappingRepository = assetIdMappingRepository;
        _logger = logger;

        _writeQueue = new ConcurrentQueueChannel<DiskOperation>(ApplyDiskOperationAsync, logger);
    }

    public async ValueTask DisposeAsync()
    {
        if (!_isDisposed.TrySet()) return;
        try
        {
            // waits at most one second for queued work; a timeout or cancellation is swallowed and
            // the queue is disposed anyway, so operations still pending are not written by this
            // call.
            await _writeQueue.WaitUntilEmptyAsync().WaitAsync(TimeSpan.FromSeconds(1));
        }
        catch (TimeoutException) {}
        catch (OperationCanceledException) {}

        _writeQueue.Dispose();
    }

    public void Enqueue(IResumablePendingOpManifest manifest, IReadOnlySet<IFileNodeIdentity> referencedIdentities)
    {
        // the identities travel with the manifest so their asset-id mappings are set in the same
        // queued step, just before the file is written.
        _writeQueue.Enqueue(new DiskOperation.Persist(manifest, referencedIdentities));
    }

    public void EnqueueDelete(string id)
    {
        _writeQueue.Enqueue(new DiskOperation.Delete(id));
    }

    public async Task<IReadOnlyList<IResumablePendingOpManifest>> FindAllAsync(CancellationToken token)
    {
        var rootDir = OpsRootDirectory();
        // no ops folder means nothing was ever written, so the result is empty instead of a
        // directory error.
        if (!Directory.Exists(rootDir)) return Array.Empty<IResumablePendingOpManifest>();

        var pattern = ManifestSearchPattern(_driveConfig.AccountId, _driveConfig.ProjectId);
        // AllDirectories is needed because manifests sit one level down, in per-file-node
        // subfolders.
        var manifestPaths = Directory.GetFiles(rootDir, pattern, SearchOption.AllDirectories);

        return await DeserializePaths(manifestPaths, token);
    }

    public async Task DeleteAllAsync(CancellationToken token)
    {
        // draining first means a queued persist cannot write a manifest after this pass has run;
        // files that fail to decrypt or parse are skipped by FindAllAsync and so are left on disk.
        await _writeQueue.WaitUntilEmptyAsync();

        var manifests = await FindAllAsync(token);
        foreach (var manifest in manifests)
        {
            try
            {
                DeleteOnDisk(manifest.Id);
            }
            catch (Exception e)
            {
                // one failed delete is logged and the loop moves on to the remaining manifests.
                _logger.LogWarning(e, "Failed to delete metadata-op manifest for {Id}", manifest.Id);
            }
        }
    }

    private async Task<IReadOnlyList<IResumablePendingOpManifest>> DeserializePaths(string[] manifestPaths, CancellationToken token)
    {
        var result = new List<IResumablePendingOpManifest>(manifestPaths.Length);
        foreach (var manifestPath in manifestPaths)
        {
            // a file that cannot be read, decrypted or parsed is logged and skipped, so one bad
            // file does not fail the whole load.
            try
            {
                var encrypted = await File.ReadAllBytesAsync(manifestPath, token);
                var decrypted = _rootEncryptionKeyProvider.Get().Decrypt(encrypted);
                var json = Encoding.UTF8.GetString(decrypted);

                var manifest = TryDeserialize(json);
                // null means an unreadable file or an unknown operation type, and that file is
                // left out of the list.
                if (manifest is not null) result.Add(manifest);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to read metadata-op manifest at {Path}", manifestPath);
            }
        }
        return result;
    }

    /// <summary>
    /// all work here is synchronous, so the token is not consulted and a completed task is
    /// returned.
    /// </summary>
    private Task ApplyDiskOperationAsync(DiskOperation operation, CancellationToken token)
    {
        switch (operation)
        {
            case DiskOperation.Persist persist:
                // if recording a mapping throws, WriteToDisk is not reached and the manifest is
                // not written.
                foreach (var identity in persist.ReferencedIdentities)
                {
                    SeedMapping(identity);
                }
                WriteToDisk(persist.Manifest);
                break;

            case DiskOperation.Delete delete:
                DeleteOnDisk(delete.Id);
                break;
        }

        return Task.CompletedTask;
    }

    private void SeedMapping(IFileNodeIdentity identity)
    {
        // an uploading file with upload details takes the content-type variant and returns, so the
        // plain Set below is not called for it as well.
        if (identity is UploadingFile uploading && uploading.TryGetAssetUploadDetails(out var assetDetails))
        {
            _assetIdMappingRepository.SetWithContentType(uploading.FileNodeId, assetDetails.AssetId, assetDetails.ContentType);
            return;
        }

        // an identity without an asset id gets no mapping.
        if (identity.TryGetAssetId(out var assetId))
        {
            _assetIdMappingRepository.Set(identity.FileNodeId, assetId);
        }
    }

    private void WriteToDisk(IResumablePendingOpManifest manifest)
    {
        var path = ManifestPath(manifest.FileNodeId, manifest.Id);

        // the file-node folder is created first because the manifest goes inside it.
        _diskOperations.CreateDirectory(ManifestDirectory(manifest.FileNodeId));

        var json = JsonConvert.SerializeObject(manifest);
        var encrypted = _rootEncryptionKeyProvider.Get().Encrypt(Encoding.UTF8.GetBytes(json));
        DiskOperationAtomicWrite.WriteToFileAtomic(_diskOperations, path, encrypted, "tmp");
    }

    private void DeleteOnDisk(string id)
    {
        var rootDir = OpsRootDirectory();
        if (!Directory.Exists(rootDir)) return;

        var fileName = ManifestFileName(_driveConfig.AccountId, _driveConfig.ProjectId, id);
        // a delete carries only the id, not the file node, so every file-node folder is searched;
        // id "x" with account "a" and project "p" removes any "a_p_x.json" found.
        var manifestPaths = Directory.GetFiles(rootDir, fileName, SearchOption.AllDirectories);

        foreach (var manifestPath in manifestPaths)
        {
            _diskOperations.DeleteFile(manifestPath);
        }
    }

    /// <summary>
    /// reads only the "Type" property so TryDeserialize can choose the concrete manifest type
    /// before full deserialization.
    /// </summary>
    private sealed record OperationType
    {
        [JsonProperty("Type")]
        public ResumablePendingOpType Value { get; init; }
    }

    private IResumablePendingOpManifest? TryDeserialize(string json)
    {
        // JSON text "null" gives null here and is logged as unreadable.
        var opType = JsonConvert.DeserializeObject<OperationType>(json);
        if (opType is null)
        {
            _logger.LogWarning("Metadata-op manifest unreadable; ignoring");
            return null;
        }

        // a type value outside these five cases gives null, and the caller drops it.
        return opType.Value switch
        {
            ResumablePendingOpType.Rename => JsonConvert.DeserializeObject<ResumableRenameOpManifest>(json),
            ResumablePendingOpType.Delete => JsonConvert.DeserializeObject<ResumableDeleteOpManifest>(json),
            ResumablePendingOpType.CreateDirectory => JsonConvert.DeserializeObject<ResumableCreateDirectoryOpManifest>(json),
            ResumablePendingOpType.CreateSymlink => JsonConvert.DeserializeObject<ResumableCreateSymlinkOpManifest>(json),
            ResumablePendingOpType.SetLastModifiedAt => JsonConvert.DeserializeObject<ResumableSetLastModifiedAtOpManifest>(json),
            _ => null
        };
    }

    /// <summary>
    /// the layout is
    /// &lt;cache&gt;/ops/&lt;fileNodeId&gt;/&lt;account&gt;_&lt;project&gt;_&lt;id&gt;.json.
    /// </summary>
    private string OpsRootDirectory() => Path.Join(_cacheConfigProvider.DiskCacheDataLocation, "ops");

    private string ManifestDirectory(string fileNodeId) => Path.Join(OpsRootDirectory(), fileNodeId);

    private string ManifestPath(string fileNodeId, string id) =>
        Path.Join(ManifestDirectory(fileNodeId), ManifestFileName(_driveConfig.AccountId, _driveConfig.ProjectId, id));

    private static string ManifestFileName(string accountId, string projectId, string id) => $"{accountId}_{projectId}_{id}.json";

    private abstract record DiskOperation
    {
        public sealed record Persist(IResumablePendingOpManifest Manifest, IReadOnlySet<IFileNodeIdentity> ReferencedIdentities) : DiskOperation;

        public sealed record Delete(string Id) : DiskOperation;
    }
}
