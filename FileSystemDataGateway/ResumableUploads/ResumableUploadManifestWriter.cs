/*
 * Queues resume manifest requests and writes them in the background through the manifest
 * repository. For each spec, it waits until all of the spec's chunks are on disk and looks up the
 * file node's encryption key, skipping the spec if there is none. It then records asset id
 * mappings for the parent and original nodes and asks the repository to build and store the
 * manifest. Part chunk lengths are resolved through a callback that tries the flushable part
 * repository first and then the writable one. Deleting a manifest marks its file node id, so
 * queued specs for that node no longer write.
 */
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;
using Concurrency;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// Holds everything a queued manifest write needs, taken when the upload is recorded.
/// </summary>
internal sealed record ResumeManifestSpec
{
    public required AssetContentUpdates ContentUpdates { get; init; }
    public required string PathWhenOpened { get; init; }
    public required DateTimeOffset LastModified { get; init; }
    public required IFileNodeIdentity ParentFileNodeIdentity { get; init; }
    public required string FileName { get; init; }
    public required string CreateOpId { get; init; }
    public required DateTimeOffset CreateTimestamp { get; init; }
    public required IFileNodeIdentity OriginalFileNodeIdentity { get; init; }
    public required bool OriginalAssetIdIsZeroBytes { get; init; }
}

internal sealed class ResumableUploadManifestWriter : IResumableUploadManifestWriter, IDisposable
{
    private readonly IResumableUploadManifestRepository _manifestRepository;
    private readonly IWritablePartRepository _writablePartRepository;
    private readonly IFlushablePartRepository _flushablePartRepository;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo;
    private readonly IAssetIdMappingRepository _assetIdMappingRepository;
    private readonly IL1Cache _l1Cache;
    private readonly ILogger _logger;
    private readonly ConcurrentQueueChannel<ResumeManifestSpec> _writeQueue;
    /// <summary>
    /// Ids are only ever added, so once a node's manifest is deleted, no later spec for that node
    /// writes a manifest for the lifetime of this writer.
    /// </summary>
    private readonly ConcurrentSet<string> _deletedFileNodeIds = new();

    public ResumableUploadManifestWriter(IResumableUploadManifestRepository resumableUploadManifestRepository, IWritablePartRepository writablePartRepository, IFlushablePartRepository flushablePartRepository, IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo, IAssetIdMappingRepository assetIdMappingRepository, IL1Cache l1Cache, ILogger logger)
    {
        _manifestRepository = resumableUploadManifestRepository;
        _writablePartRepository = writablePartRepository;
        _flushablePartRepository = flushablePartRepository;
        _encryptionKeyRepo = encryptionKeyRepo;
        _assetIdMappingRepository = assetIdMappingRepository;
        _l1Cache = l1Cache;
        _logger = logger;
        // WriteAsync is the handler the queue runs for each enqueued spec.
        _writeQueue = new(
            WriteAsync,
            logger);
    }

    public void Dispose()
    {
        _writeQueue.Dispose();
    }
    /// <summary>
    /// Dispose only stops the queue, while this method also awaits DisposalCompleteAsync until the
    /// queue reports disposal complete.
    /// </summary>
    public async Task StopAndWaitAsync()
    {
        _writeQueue.Dispose();
        await _writeQueue.DisposalCompleteAsync;
    }

    public void Enqueue(ResumeManifestSpec spec)
    {
        _writeQueue.Enqueue(spec);
    }

    public void DeleteManifest(string fileNodeId)
    {
        // The id is marked before the file is removed, so specs that reach the check in
        // CreateManifest afterwards are dropped.
        _deletedFileNodeIds.Add(fileNodeId);
        _manifestRepository.DeleteManifest(fileNodeId);
    }

    private async Task WriteAsync(ResumeManifestSpec spec, CancellationToken token)
    {
        // The manifest is built only once every chunk key it will list is on disk in the L1 cache.
        await _l1Cache.WaitUntilAllChunksOnDiskAsync(spec.ContentUpdates.ChunkManifest.ChunkKeys, token);

        var encryptionKey = _encryptionKeyRepo.TryGetEncryptionKeyForIdentity(spec.ContentUpdates.FileNodeIdentity);
        if (encryptionKey == null)
        {
            _logger.LogWarning(
                "Skipping resume manifest write for {Path}: no encryption key for {Identity}",
                spec.PathWhenOpened, spec.ContentUpdates.FileNodeIdentity);
            return;
        }

        var parentAssetId = spec.ParentFileNodeIdentity.TryGetAssetId(out var parentIdentityAssetId) ? parentIdentityAssetId : null;
        if (parentAssetId != null)
            _assetIdMappingRepository.Set(spec.ParentFileNodeIdentity.FileNodeId, parentAssetId);

        // The null check guards at runtime even though the property is required, matching the
        // null-conditional use in CreateManifest.
        if (spec.OriginalFileNodeIdentity != null && spec.OriginalFileNodeIdentity.TryGetAssetId(out var originalAssetId))
            _assetIdMappingRepository.Set(spec.OriginalFileNodeIdentity.FileNodeId, originalAssetId);
        
        await CreateManifest(spec, encryptionKey);
    }

    private async Task CreateManifest(ResumeManifestSpec spec, byte[] encryptionKey)
    {
        // This check runs after the chunk wait and the key lookup, so a delete made during that
        // wait is still honored.
        if (_deletedFileNodeIds.Contains(spec.ContentUpdates.FileNodeIdentity.FileNodeId))
            return;

        await _manifestRepository.CreateManifestWithoutAssetAsync(
            spec.ContentUpdates,
            spec.PathWhenOpened,
            GetPartChunkLengths,
            spec.LastModified,
            spec.FileName,
            encryptionKey,
            new UploadManifestCreateContext
            {
                CreateOpId = spec.CreateOpId,
                CreateTimestamp = spec.CreateTimestamp,
                ParentFileNodeId = spec.ParentFileNodeIdentity.FileNodeId,
                OriginalFileNodeId = spec.OriginalFileNodeIdentity?.FileNodeId,
                OriginalAssetIdIsZeroBytes = spec.OriginalAssetIdIsZeroBytes,
            });

    }

    private int[] GetPartChunkLengths(string partId)
    {
        // If neither repository knows the part, the writable repository's result is passed on.
        // BuildParts checks for null and then records size 0 for that part's chunks.
        return _flushablePartRepository.TryGetPartChunkLengths(partId)
            ?? _writablePartRepository.TryGetPartChunkLengths(partId);
    }
}
