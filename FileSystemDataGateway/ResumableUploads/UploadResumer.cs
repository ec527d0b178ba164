/*
 * Rebuilds an interrupted upload from its manifest and finishes it. RunResumeAsync creates an
 * identity for the file, asks the part factory for a writable chunk manifest and parts, stores the
 * encryption key and registers the resumable asset. It then hands each part to the flushable part
 * repository and completes the multipart upload, putting the resulting asset into the metadata
 * read cache. The resumable asset registration is removed in a finally block whatever the outcome.
 * ResumableFrameAsset checks that a Frame asset carries an encryption key and a parent folder
 * before resuming.
 */
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Parts;
using FrameApi;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed partial class UploadResumer(IFrameProjectScopedApiClient frameApiClient, IFileNodeIdentityRepository fileNodeIdentityRepo, IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo, ResumablePartFactory resumablePartFactory, IFlushablePartRepository flushablePartRepository, IL1Cache l1Cache, IMultipartUploadCompleter multipartUploadCompleter, IPartMath partMath, IMetadataReadCache metadataReadCache, IResumableAssetRepository resumableAssetRepository, ILogger<UploadResumer> logger) : IUploadResumer
{
    private IFrameProjectScopedApiClient _frameApiClient = frameApiClient;
    private IFileNodeIdentityRepository _fileNodeIdentityRepo = fileNodeIdentityRepo;
    private IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo = encryptionKeyRepo;
    private ResumablePartFactory _resumablePartFactory = resumablePartFactory;
    private IFlushablePartRepository _flushablePartRepository = flushablePartRepository;
    private IL1Cache _l1Cache = l1Cache;
    private IMultipartUploadCompleter _multipartUploadCompleter = multipartUploadCompleter;
    private IPartMath _partMath = partMath;
    private IMetadataReadCache _metadataReadCache = metadataReadCache;
    private IResumableAssetRepository _resumableAssetRepository = resumableAssetRepository;
    private ILogger<UploadResumer> _logger = logger;

    private async Task<AssetResumeResult> RunResumeAsync(ResumableUploadManifest manifest, AssetUploadDetails assetUploadDetails, ResumableFrameAsset asset)
    {
        var identity = _fileNodeIdentityRepo.CreateForResumableFile(manifest.FileNodeId, assetUploadDetails);

        try
        {
            // If the factory result does not deconstruct into a manifest and parts, the resume
            // fails before any key is stored or asset registered.
            if (_resumablePartFactory.Create(manifest, identity, asset.EncryptionKey) is not (var writableChunkManifest, var parts))
                return AssetResumeResult.Failed;

            // The key and registration are set before parts are registered and the upload is
            // completed; the finally block undoes the registration.
            _encryptionKeyRepo.SetEncryptionKeyForIdentity(identity, asset.EncryptionKey);
            _resumableAssetRepository.Register(identity, manifest, writableChunkManifest);

            await RegisterPartsAsync(parts, manifest);
            return await CompleteUploadAsync(manifest, writableChunkManifest, identity, assetUploadDetails);
        }
        finally
        {
            // Runs on the early Failed return, on success and on exceptions alike.
            _resumableAssetRepository.Remove(identity);
        }
    }

    private async Task RegisterPartsAsync(IEnumerable<IResumablePart> parts, ResumableUploadManifest manifest)
    {
        foreach (var part in parts)
        {
            switch (part)
            {
                case ResumableFromDiskPart fromDisk:
                {
                    // Empty chunk slots are skipped; the remaining entries are treated as on-disk
                    // chunks.
                    var chunks = fromDisk.Chunks.Where(c => c != null).Cast<OnDiskChunk>().ToList();

                    foreach (var chunk in chunks)
                        _l1Cache.TryRecordFlushCacheChunkAddedForResume(chunk.Key, chunk.Length, chunk.ClientId);

                    // The part size comes from the part index and total file size and is narrowed
                    // to int.
                    await _flushablePartRepository.ResumePartAsync(fromDisk.PartKey, fromDisk.PartId, chunks, (int)_partMath.GetPartSizeBytes(fromDisk.PartKey.PartIndex, manifest.FileSize));

                    break;
                }

                // Copy parts are not registered with the flushable part repository.
                case ResumableCopyPart:
                    break;

                case ResumableUploadedPart uploaded:
                    // Parts already uploaded are registered with their part id, content length and
                    // chunks, without awaiting.
                    _flushablePartRepository.ResumeAlreadyUploadedPart(uploaded.PartKey, uploaded.PartId, uploaded.ContentLength, uploaded.Chunks);
                    break;
            }
        }
    }

    private async Task<AssetResumeResult> CompleteUploadAsync(ResumableUploadManifest manifest, WritableChunkManifest writableChunkManifest, UploadingFile identity, AssetUploadDetails assetUploadDetails)
    {
        try
        {
            // A non-null asset means success; a null result logs a warning and falls through to
            // Failed.
            if (await _multipartUploadCompleter.CompleteMultipartUploadAsync(assetUploadDetails, writableChunkManifest, manifest.FileSize, identity, manifest.LastModified) is { } frameAsset)
            {
                _metadataReadCache.UpdateFromLocal(frameAsset);
                return AssetResumeResult.Resolved;
            }

            _logger.LogWarning("Resuming upload returned null in completion: {AssetId}", assetUploadDetails.AssetId);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Resuming upload threw in completion: {AssetId}", assetUploadDetails.AssetId);
        }

        return AssetResumeResult.Failed;
    }

    private record ResumableFrameAsset
    {
        public required byte[] EncryptionKey { get; init; }

        /// <summary>
        /// Returns null with a logged reason when the asset cannot be resumed; only the encryption
        /// key is kept.
        /// </summary>
        public static ResumableFrameAsset? TryParse(FrameAsset asset, ILogger logger)
        {
            if (asset.EncryptionMetadata?.Key is not { } encryptionKey)
            {
                logger.LogWarning("Asset {AssetId} has no encryption key in Frame; cannot resume", asset.Id);
                return null;
            }

            // An asset with no parent folder is a root asset and is not resumed.
            if (asset.ParentFolderId == null)
            {
                logger.LogError("Asset {AssetId} has no parent folder; cannot resume a root asset", asset.Id);
                return null;
            }

            return new ResumableFrameAsset { EncryptionKey = encryptionKey };
        }
    }
}
