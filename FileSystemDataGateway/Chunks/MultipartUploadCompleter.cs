using System.Collections.Concurrent;
using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.Parts;
using FrameApi;
using FrameApi.Client;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public class MultipartUploadCompleter : IMultipartUploadCompleter, IDisposable
{
    private const int DefaultMaxCopyPartParallelism = 500;

    private DriveConfig _driveConfig;
    private ChunkConfig _chunkConfig;
    private IPartMath _partMath;
    private IWritablePartRepository _writablePartRepository;
    private IFlushablePartRepository _flushablePartRepository;
    private IPartWriter _partWriter;
    private IFrameApiClient _frameApiClient;
    private IMultipartUploadUrlRepository _multipartUploadUrlRepository;
    private IMetadataReadCache _metadataReadCache;
    private IUploadCancellationCleaner _uploadCancellationCleaner;
    private ILogger<MultipartUploadCompleter> _logger;
    private readonly int _maxCopyPartParallelism;
    private readonly IdempotentCancellationTokenSource _disposeTokenSource;

    public MultipartUploadCompleter(
        DriveConfig driveConfig,
        ChunkConfig chunkConfig,
        IPartMath partMath,
        IWritablePartRepository writablePartRepository,
        IFlushablePartRepository flushablePartRepository,
        IPartWriter partWriter,
        IFrameApiClient frameApiClient,
        AssetStatusWatcher assetStatusWatcher,
        IMultipartUploadUrlRepository multipartUploadUrlRepository,
        IMetadataReadCache metadataReadCache,
        IUploadCancellationCleaner uploadCancellationCleaner,
        ILogger<MultipartUploadCompleter> logger,
        int? maxCopyPartParallelism = null)
    {
        _driveConfig = driveConfig;
        _chunkConfig = chunkConfig;
        _partMath = partMath;
        _writablePartRepository = writablePartRepository;
        _flushablePartRepository = flushablePartRepository;
        _partWriter = partWriter;
        _frameApiClient = frameApiClient;
        _multipartUploadUrlRepository = multipartUploadUrlRepository;
        _metadataReadCache = metadataReadCache;
        _uploadCancellationCleaner = uploadCancellationCleaner;
        _logger = logger;
        _maxCopyPartParallelism = maxCopyPartParallelism ?? DefaultMaxCopyPartParallelism;
        _disposeTokenSource = new IdempotentCancellationTokenSource();
    }

    private CancellationToken DisposeToken => _disposeTokenSource.Token;

    public void Dispose()
    {
        _disposeTokenSource.Cancel();
        _disposeTokenSource.Dispose();
    }

    public async Task<FrameAsset?> CompleteMultipartUploadAsync(AssetUploadDetails assetUploadDetails, WritableChunkManifest manifest, ulong fileSize, UploadingFile fileNodeIdentity, DateTimeOffset lastModifiedAt)
    {
        ObjectDisposedException.ThrowIf(_disposeTokenSource.IsDisposed, this);
        try
        {
            if (fileSize == 0)
            {
                return await PersistEmptyFile(assetUploadDetails, fileNodeIdentity, lastModifiedAt);
            }

            // 'fileSize' bounds the padded manifest.
            ulong fileLastIndex = fileSize / (ulong)_chunkConfig.MaxByteSize;
            manifest = manifest.Padded((int)fileLastIndex);

            // Planning is split into two phases: the classification pass runs sequentially,
            // while the per-part copy work it produces is independent and runs concurrently below.
            var plan = await BuildPlanAsync(assetUploadDetails, manifest, fileSize, fileNodeIdentity);
            if (plan is null)
            {
                // One or more parts never became ready; every branch that bails out
                // logs its own diagnostic first.
                return null;
            }

            var copyCommands = await ResolveCopyCommandsAsync(plan, assetUploadDetails.AssetId);
            var finalParts = await ExecuteCopiesAsync(copyCommands);

            var completedAsset = await _frameApiClient.CompleteBatchAsync(
                new AssetAddress
                {
                    AccountId = _driveConfig.AccountId,
                    ProjectId = _driveConfig.ProjectId,
                    AssetId = assetUploadDetails.AssetId
                },
                new CompleteBatchRequest
                {
                    Parts = finalParts.ToList(),
                    LastModifiedAt = lastModifiedAt.ToIsoString(),
                    Filesize = (long)fileSize
                });

            _uploadCancellationCleaner.Untrack(fileNodeIdentity);
            _flushablePartRepository.RekeyPartsAfterAssetUploadComplete(assetUploadDetails.AssetId, manifest);

            return completedAsset;
        }
        catch (OperationCanceledException e)
        {
            _logger.LogError(e, "Complete multipart upload cancelled for asset: {}", assetUploadDetails.AssetId);
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to upload asset id {}", assetUploadDetails.AssetId);
            return null;
        }
    }

    // Logical pass over the manifest. Walks each part index in order, classifies it
    // (empty / copy-from-existing / copy-from-uploading), and either builds a fully-baked
    // copy action right away or stages a copy-from-existing entry that needs to wait
    // for pre-signed URLs from the Frame API. Returns null if any part fails
    // to upload — the caller aborts the whole completion in that case.
    private async Task<List<PartPlan>?> BuildPlanAsync(
        AssetUploadDetails assetUploadDetails,
        WritableChunkManifest manifest,
        ulong fileSize,
        UploadingFile fileNodeIdentity)
    {
        ulong fileLastIndex = (fileSize - 1) / (ulong)_chunkConfig.MaxByteSize;
        var (finalPartIndex, _) = _partMath.GetChunkIndexInPart((int)fileLastIndex);
        // The final part may be partial, but it is always included.
        int totalParts = finalPartIndex + 1;

        // Each part's copy-from-existing source asset can appear multiple times in 'plan'
        // (when the manifest references the same prior asset across several parts), so the
        // size lookup is deduplicated to one lookup per distinct source asset.
        var plan = new List<PartPlan>();
        var existingAssetSizes = new Dictionary<string, ulong>();

        for (int partIndex = 0; partIndex <= finalPartIndex; partIndex++)
        {
            var classification = await ClassifyPartAsync(partIndex, totalParts, manifest, fileSize, assetUploadDetails, fileNodeIdentity, existingAssetSizes);
            if (classification is null)
            {
                return null;
            }
            plan.Add(classification);
        }

        return plan;
    }

    private async Task<PartPlan?> ClassifyPartAsync(
        int partIndex,
        int totalParts,
        WritableChunkManifest manifest,
        ulong fileSize,
        AssetUploadDetails assetUploadDetails,
        UploadingFile fileNodeIdentity,
        Dictionary<string, ulong> existingAssetSizes)
    {
        var manifestChunkIndex = _partMath.GetChunkIndexInFile(partIndex, 0);
        var representativeChunk = manifest.ChunkKeys[manifestChunkIndex];
        var flushablePartId = representativeChunk.PartId;
        var partByteLength = CalculatePartByteLength(fileSize, partIndex);

        if (representativeChunk.IsEmpty)
        {
            var emptyRange = await UploadEmptyPartAsync(assetUploadDetails, partIndex, partByteLength, fileNodeIdentity, totalParts);
            return emptyRange is null ? null : new PartPlan.Ready(emptyRange);
        }

        // Non-empty parts must carry an asset id before we route on it.
        if (!representativeChunk.FileNodeIdentity.TryGetAssetId(out var assetIdForPart))
        {
            _logger.LogError("Unexpected chunk key without asset id");
            throw new PartClassificationFailedException("Chunk key missing asset id");
        }

        if (assetIdForPart != assetUploadDetails.AssetId)
        {
            var existingAssetSize = await GetOrFetchExistingAssetSizeAsync(assetIdForPart, existingAssetSizes);

            if (CalculatePartByteLength(existingAssetSize, partIndex) < partByteLength)
            {
                var paddedRange = await DownloadPadAndUploadFromExistingAssetAsync(manifest, partIndex, partByteLength, fileNodeIdentity, totalParts);
                return paddedRange is null ? null : new PartPlan.Ready(paddedRange);
            }

            var fileOffset = _partMath.GetFileOffsetBytes(partIndex);
            var rangeEndExclusive = fileOffset + (ulong)partByteLength;
            var sourceRange = CreateUrlBatchRequest.Range.Of(fileOffset, rangeEndExclusive - 1);
            var partNumber = partIndex + 1;
            return new PartPlan.CopyFromExisting(partNumber, new CopyPartSpec { OriginalAssetId = assetIdForPart, PartNumber = partNumber, Range = sourceRange });
        }

        if (flushablePartId is null)
        {
            _logger.LogError("Invalid part state: Chunk key for uploading asset missing part id");
            throw new PartClassificationFailedException("Uploading-asset chunk key missing part id");
        }

        var copyUploadingPartAction = await TryCopyFlushablePartWithPaddingSupportAsync(manifest, flushablePartId, partByteLength, totalParts);
        return copyUploadingPartAction is null ? null : new PartPlan.Ready(copyUploadingPartAction);
    }

    // Dedupes asset size lookups within a single completion pass: the same existing
    // asset appearing in multiple parts of the manifest is only looked up once. The
    // Frame API is only called when the metadata cache doesn't have the asset.
    private async Task<ulong> GetOrFetchExistingAssetSizeAsync(string assetId, Dictionary<string, ulong> cache)
    {
        if (cache.TryGetValue(assetId, out var cached))
        {
            return cached;
        }

        if (!_metadataReadCache.TryGetAsset(assetId, out var existingAsset))
        {
            existingAsset = await _frameApiClient.GetAssetByIdAsync(_driveConfig.AccountId, _driveConfig.ProjectId, assetId);
        }

        var size = existingAsset.Size;
        cache[assetId] = size;
        return size;
    }

    // Resolves every copy-from-existing entry's pre-signed URL in a single batch call,
    // then returns one CopyPartCommand per plan entry in plan index order. Ready entries pass through; copy-from-existing
    // entries get the response for their part number looked up from the batch.
    private async Task<CopyPartCommand[]> ResolveCopyCommandsAsync(List<PartPlan> plan, string assetId)
    {
        var specs = plan.OfType<PartPlan.CopyFromExisting>().Select(x => x.Spec).ToList();
        var fetchedParts = await _multipartUploadUrlRepository.GetCopyPartBatchAsync(assetId, specs);

        var result = new CopyPartCommand[plan.Count];
        int fetchedIndex = 0;
        for (int i = 0; i < plan.Count; i++)
        {
            result[i] = plan[i] switch
            {
                PartPlan.Ready r => r.Command,
                PartPlan.CopyFromExisting c => BuildCopyFromFetchedPart(c.PartNumber, fetchedParts[fetchedIndex++]),
                _ => throw new InvalidOperationException($"Unexpected plan entry: {plan[i]}")
            };
        }

        return result;
    }

    // Runs every copy command with bounded parallelism. The output array is pre-sized
    // and each completed copy fills its slot from within its own task, so the result
    // keeps manifest order.
    private async Task<CompleteBatchRequest.Part[]> ExecuteCopiesAsync(CopyPartCommand[] copyCommands)
    {
        var finalParts = new CompleteBatchRequest.Part[copyCommands.Length];

        // Any exception thrown by a copy propagates from the per-task await and aborts
        // the whole Parallel.ForEachAsync for this asset.
        await Parallel.ForEachAsync(
            Enumerable.Range(0, copyCommands.Length),
            new ParallelOptions { MaxDegreeOfParallelism = _maxCopyPartParallelism },
            async (i, _) =>
            {
                finalParts[i] = await copyCommands[i].Execute();
            });

        return finalParts;
    }

    private async Task<FrameAsset?> PersistEmptyFile(AssetUploadDetails assetUploadDetails, UploadingFile fileNodeIdentity, DateTimeOffset lastModifiedAt)
    {
        var emptyRange = await UploadEmptyPartAsync(assetUploadDetails, 0, 0, fileNodeIdentity, 1);
        if (emptyRange is null)
        {
            return null;
        }

        var finalPart = await emptyRange.Execute();

        var completedAsset = await _frameApiClient.CompleteBatchAsync(
            new AssetAddress
            {
                AccountId = _driveConfig.AccountId,
                ProjectId = _driveConfig.ProjectId,
                AssetId = assetUploadDetails.AssetId
            },
            new CompleteBatchRequest
            {
                Parts = [finalPart],
                LastModifiedAt = lastModifiedAt.ToIsoString(),
                Filesize = 0
            });

        _uploadCancellationCleaner.Untrack(fileNodeIdentity);
        _flushablePartRepository.RekeyPartsAfterAssetUploadComplete(assetUploadDetails.AssetId, WritableChunkManifest.Empty());

        return completedAsset;
    }

    private async Task<CopyPartCommand?> TryCopyFlushablePartWithPaddingSupportAsync(
        WritableChunkManifest manifest,
        string partId,
        int partByteLength,
        int totalParts)
    {
        var flushablePart = await TryWaitForFlushablePartAsync(partId);
        if (flushablePart is null)
        {
            _logger.LogError("No flushable part available for part id {}", partId);
            return null;
        }

        if (partByteLength > flushablePart.ContentLength)
        {
            var originalPartKey = flushablePart.PartKey;

            var createWithPaddingResult = await _partWriter.CreateNewPartWithPaddingAsync(manifest, originalPartKey, partId, partByteLength);

            flushablePart = await TryWaitForFlushablePartAsync(createWithPaddingResult.PartId);
            if (flushablePart is null)
            {
                _logger.LogError("No flushable part available after padding rewrite for part id {}", createWithPaddingResult.PartId);
                return null;
            }
        }

        var uploaded = await flushablePart.WaitForUploadAsync(DisposeToken);
        if (!uploaded)
        {
            _logger.LogError("Flushable part did not upload successfully for part id {}", flushablePart.PartKey);
            return null;
        }

        var assetUploadDetails = await flushablePart.PartKey.FileNodeIdentity.WaitForAssetUploadDetails(DisposeToken);
        var partNumber = flushablePart.PartKey.PartIndex + 1;

        return new CopyPartCommand(() => CopyPartIntoAssetAsync(partNumber, async () => await _multipartUploadUrlRepository.GetPartWithUrlsAsync(assetUploadDetails.AssetId, partNumber, totalParts)));
    }

    private async Task<CopyPartCommand?> DownloadPadAndUploadFromExistingAssetAsync(
        WritableChunkManifest manifest,
        int partIndex,
        int partByteLength,
        UploadingFile fileNodeIdentity,
        int totalParts)
    {
        var partKey = new PartKey(fileNodeIdentity, partIndex);
        var result = await _partWriter.CreateNewPartWithPaddingAsync(manifest, partKey, null, partByteLength);

        var flushablePart = await TryWaitForFlushablePartAsync(result.PartId);
        if (flushablePart is null)
        {
            _logger.LogError("No flushable part available after download-pad for part id {}", result.PartId);
            return null;
        }

        var uploaded = await flushablePart.WaitForUploadAsync(DisposeToken);
        if (!uploaded)
        {
            _logger.LogError("Download-pad part did not upload successfully for part index {}", partIndex);
            return null;
        }

        var assetUploadDetails = await flushablePart.PartKey.FileNodeIdentity.WaitForAssetUploadDetails(DisposeToken);

        var partNumber = partIndex + 1;
        return new CopyPartCommand(() => CopyPartIntoAssetAsync(partNumber, async () => await _multipartUploadUrlRepository.GetPartWithUrlsAsync(assetUploadDetails.AssetId, partNumber, totalParts)));
    }

    private async Task<CopyPartCommand?> UploadEmptyPartAsync(
        AssetUploadDetails assetUploadDetails,
        int partIndex,
        int partByteLength,
        UploadingFile fileNodeIdentity,
        int totalParts)
    {
        var partKey = new PartKey(fileNodeIdentity, partIndex);
        var partUpload = await _flushablePartRepository.AddEmptyPartAsync(partKey, partByteLength);

        var uploaded = await partUpload.WaitForUploadAsync(DisposeToken);
        if (!uploaded)
        {
            _logger.LogError("Empty part upload did not complete successfully for part index {}", partIndex);
            return null;
        }

        var partNumber = partKey.PartIndex + 1;
        return new CopyPartCommand(() => CopyPartIntoAssetAsync(partNumber, async () => (await _multipartUploadUrlRepository.GetPartWithUrlsAsync(assetUploadDetails.AssetId, partNumber, totalParts)) with { CopySourceRange = null }));
    }

    private async Task<CompleteBatchRequest.Part> CopyPartIntoAssetAsync(int partNumber, Func<Task<CreateUrlBatchResponse.Part>> fetchPart)
    {
        var response = await _frameApiClient.CopyUploadPartAsync(fetchPart);
        return new CompleteBatchRequest.Part { Number = partNumber, Etag = response.Etag };
    }

    // Adapts a fully-resolved CreateUrlBatchResponse.Part into the same deferred copy
    // command shape the other branches use, so the execute phase treats all parts alike.
    private CopyPartCommand BuildCopyFromFetchedPart(int partNumber, CreateUrlBatchResponse.Part part)
    {
        return new CopyPartCommand(() => CopyPartIntoAssetAsync(partNumber, () => Task.FromResult(part)));
    }

    private async Task<FlushablePart?> TryWaitForFlushablePartAsync(string partId)
    {
        var pendingCreationSpinTime = TimeSpan.FromMilliseconds(10);
        while (_writablePartRepository.TryGetPart(partId, out _))
        {
            await Task.Delay(pendingCreationSpinTime);
        }

        return _flushablePartRepository.TryGetPart(partId, out var flushablePart) ? flushablePart : null;
    }

    // Byte length for a part. Most parts are MaxByteSize each. The final part may be smaller,
    // filling in the remaining bytes left by the file size.
    internal int CalculatePartByteLength(ulong fileSize, int partIndex)
    {
        var chunkCount = _partMath.GetChunkCount(partIndex);
        var partSize = _chunkConfig.MaxByteSize * chunkCount;
        var fileOffsetBytes = (ulong)_partMath.GetChunkIndexInFile(partIndex, 0) * (ulong)_chunkConfig.MaxByteSize;
        var remainingFileBytes = fileSize - fileOffsetBytes;
        return (int)Math.Min((ulong)partSize, remainingFileBytes);
    }

    /// <summary>
    /// Defers the per-part URL fetch and copy work until after the classification pass —
    /// see <see cref="PartPlan"/> for why the two-step shape is needed.
    /// Execute is the per-part copy step, invoked from <see cref="ExecuteCopiesAsync"/>.
    /// </summary>
    private sealed record CopyPartCommand(Func<Task<CompleteBatchRequest.Part>> Execute);

    /// <summary>
    /// Output of the classification pass — one entry per manifest part, in the same order. The
    /// pipeline is two-phase: classification waits on flushable/writable parts one part at a
    /// time, while the copy work runs with bounded parallelism afterwards.
    ///
    /// Ready entries are already fully built and pass straight through to the execute
    /// phase. CopyFromExisting entries carry just enough to build a
    /// <see cref="CopyPartSpec"/> for the batched URL request; once the URLs come
    /// back, <see cref="ResolveCopyCommandsAsync"/> turns them into copy commands so the rest of
    /// the pipeline is uniform.
    /// </summary>
    private abstract record PartPlan
    {
        public sealed record Ready(CopyPartCommand Command)        : PartPlan;
        public sealed record CopyFromExisting(int PartNumber, CopyPartSpec Spec) : PartPlan;
    }

    private sealed class PartClassificationFailedException : Exception
    {
        public PartClassificationFailedException(string message) : base(message) { }
    }
}
