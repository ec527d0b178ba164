using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Operations;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads
{
    /// <summary>
    /// Drives interrupted uploads through a mount. DiscoverAsync fills the pending queue,
    /// ResumeAllAsync drains and runs it, and CancelAndDeleteManifestsAsync wipes persisted state
    /// and cancels resumes that are in flight.
    /// </summary>
    internal class ResumableUploadOrchestrator : IResumableUploadOrchestrator
    {
        private readonly IResumableUploadManifestRepository _manifestRepo;
        private readonly IUploadIntentRepository _intentRepo;
        private readonly IUploadResumer _resumer;
        private readonly IFileNodeIdentityRepository _fileNodeIdentityRepo;
        private readonly IResumableUploadClientIds _resumableClientIds;
        private readonly IAssetlessManifestInitializer _assetlessInitializer;
        private readonly IResumableAssetRepository _resumableAssetRepository;
        private readonly FileSystemErrorsRepository _errorsRepository;
        private readonly IResumablePendingOpRepository _resumablePendingOpRepository;
        private readonly IResumablePendingOpReplayer _resumablePendingOpReplayer;
        private readonly IAssetIdMappingRepository _assetIdMappingRepository;
        private readonly ITimeSource _timeSource;
        private readonly ILogger<ResumableUploadOrchestrator> _logger;

        /// <summary>
        /// These two counters are raised in ResumeOneAsync before a resume starts and lowered in
        /// its finally block, so both return to zero once every resume has ended, whatever the
        /// outcome.
        /// </summary>
        private readonly ThreadSafeCounter _resumingBytes = new(0L);
        private readonly ThreadSafeCounter _activeResumeCount = new(0L);
        /// <summary>
        /// Entries are added here and never removed. A manifest is therefore enqueued at most once
        /// for the life of this instance, even when later discovery passes report it again. The key
        /// is added before registration is tried, so a manifest that failed to register still
        /// counts as discovered when intents are checked for orphans.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _discoveredFileNodeIds = new();
        private readonly ConcurrentQueue<PendingResume> _pendingResume = new();
        private readonly SemaphoreSlim _discoverGate = new(1, 1);
        /// <summary>
        /// Only CancelAndDeleteManifestsAsync cancels this source, and nothing resets it, so it
        /// stays cancelled for the rest of this instance. The catch filters read
        /// IsCancellationRequested to tell an SDK cancel apart from a caller or teardown cancel.
        /// </summary>
        private readonly CancellationTokenSource _sdkCancelCts = new();

        // Details is null for assetless manifests; their asset upload details are awaited in ResolveAndResumeAsync
        private sealed record PendingResume(
            ResumableUploadManifest Manifest,
            AssetUploadDetails? Details);

        public ResumableUploadOrchestrator(
            IResumableUploadManifestRepository manifestRepo,
            IUploadIntentRepository intentRepo,
            IUploadResumer resumer,
            IFileNodeIdentityRepository fileNodeIdentityRepo,
            IResumableUploadClientIds resumableClientIds,
            IAssetlessManifestInitializer assetlessInitializer,
            IResumableAssetRepository resumableAssetRepository,
            FileSystemErrorsRepository errorsRepository,
            IResumablePendingOpRepository resumablePendingOpRepository,
            IResumablePendingOpReplayer resumablePendingOpReplayer,
            IAssetIdMappingRepository assetIdMappingRepository,
            ITimeSource timeSource,
            ILogger<ResumableUploadOrchestrator> logger)
        {
            _manifestRepo = manifestRepo;
            _intentRepo = intentRepo;
            _resumer = resumer;
            _fileNodeIdentityRepo = fileNodeIdentityRepo;
            _resumableClientIds = resumableClientIds;
            _assetlessInitializer = assetlessInitializer;
            _resumableAssetRepository = resumableAssetRepository;
            _errorsRepository = errorsRepository;
            _resumablePendingOpRepository = resumablePendingOpRepository;
            _resumablePendingOpReplayer = resumablePendingOpReplayer;
            _assetIdMappingRepository = assetIdMappingRepository;
            _timeSource = timeSource;
            _logger = logger;
        }

        public long ResumingBytes => _resumingBytes.Get();

        public bool IsResuming => _activeResumeCount.Get() > 0L;

        public async Task DiscoverAsync(ResumableUploadFiles files, CancellationToken token)
        {
            // Serialize so two discoveryDone notifications can't race on the eligibility pipeline. Empty results across
            // calls are acceptable (each call carries files since the last cursor).
            await _discoverGate.WaitAsync(token);
            try
            {
                var manifests = await _manifestRepo.ReadAllAsync(files.ManifestPaths, token);
                var pendingOps = await _resumablePendingOpRepository.FindAllAsync(token);

                // Unreferenced mappings (no resume manifest and no pending op) are dropped before eligibility
                _assetIdMappingRepository.RemoveUnreferenced(files.MappedFileNodeIds, manifests, pendingOps);

                var registeredAssetless = new List<ResumableUploadManifest>();
                foreach (ResumableUploadManifest manifest in manifests)
                {
                    // A false result means an earlier or current pass already took this
                    // FileNodeId. Skipping avoids a second enqueue and a second ClientId count.
                    if (!_discoveredFileNodeIds.TryAdd(manifest.FileNodeId, 0))
                    {
                        continue;
                    }

                    // With a mapping, the asset upload details are known up front, so the manifest
                    // goes straight to the queue and is not replayed.
                    var uploadDetails = _assetIdMappingRepository.FindUploadDetails(manifest.FileNodeId);
                    if (uploadDetails != null)
                    {
                        EnqueueWithAssetMapping(manifest, uploadDetails);
                        continue;
                    }

                    // If registration fails, the manifest is neither replayed nor enqueued, and
                    // this method does not delete it.
                    if (_assetlessInitializer.TryRegisterAssetlessForResume(manifest, out _))
                    {
                        // Enqueued in ReplayInOrder once its replay succeeds
                        registeredAssetless.Add(manifest);
                    }
                }

                // Replay runs synchronously while the gate is held, so an assetless manifest
                // reaches the pending queue only after its replay succeeds.
                ReplayInOrder(registeredAssetless, pendingOps, token);
                // This runs after the loop, so every manifest from this pass is already in
                // _discoveredFileNodeIds. An intent whose manifest shows up only in a later pass
                // is reported as orphaned here.
                await CleanupOrphanedIntentsAsync(files.IntentPaths, token);
            }
            finally
            {
                _discoverGate.Release();
            }
        }

        /// <summary>
        /// Merges registered assetless upload manifests and metadata ops into one timeline. For
        /// example, two ops with the same Timestamp and sequence numbers 7 and 8 are replayed 7
        /// then 8.
        /// </summary>
        private void ReplayInOrder(
            IReadOnlyList<ResumableUploadManifest> registeredAssetless,
            IReadOnlyList<IResumablePendingOpManifest> metadataOpManifests,
            CancellationToken token)
        {
            // Ordered by timestamp and sequential number, because some platforms have low resolution on the filesystem timestamps.
            // This means that ordering by timestamp might yield identical time across ops when they happen rapidly,
            // which might in such cases also mean that the op that happended first but got a lower timestamp
            // won't be correctly applied. So sequencing the number on the OpId is used as a tie breaker to ensure correct order in these cases.
            var orderedOps = registeredAssetless
                .Concat(metadataOpManifests)
                .OrderBy(op => op.Timestamp)
                .ThenBy(op => OpIdGenerator.ExtractSequenceNumber(op.Id));

            foreach (var op in orderedOps)
            {
                // Cancellation is checked only between ops. Ops after that point are neither
                // replayed nor dropped, and the exception leaves DiscoverAsync before intent
                // cleanup runs.
                token.ThrowIfCancellationRequested();
                var result = _resumablePendingOpReplayer.TryReplay(op);
                switch (result)
                {
                    case ReplayResult.Replayed:
                        // Only upload manifests need a resume after replay. The ClientId is added
                        // here so the Decrement in ResumeOneAsync stays balanced.
                        if (op is ResumableUploadManifest m)
                        {
                            _resumableClientIds.Add(m.ClientId);
                            _pendingResume.Enqueue(new PendingResume(m, Details: null));
                        }

                        break;
                    case ReplayResult.Failed:
                        HandleFailedReplay(op);
                        break;
                    // No error is recorded and nothing is enqueued, so an upload manifest in this
                    // state is not resumed in this pass.
                    case ReplayResult.AlreadyReplayed:
                        break;
                    default:
                        // Throwing here also skips every op that follows in the ordered sequence.
                        throw new UnreachableException($"Unexpected replay result {result}");
                }
            }
        }

        /// <summary>
        /// The queue is drained into a snapshot, so items enqueued concurrently after the drain
        /// wait for the next call. All drained resumes run at once, with no concurrency limit.
        /// </summary>
        public async Task ResumeAllAsync(CancellationToken token)
        {
            var pendingResumes = new List<PendingResume>();
            while (_pendingResume.TryDequeue(out var item))
            {
                pendingResumes.Add(item);
            }

            // Linking means either the caller's token or an SDK cancel stops every resume in this
            // pass.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _sdkCancelCts.Token);
            try
            {
                var tasks = pendingResumes.Select(async pending =>
                {
                    try
                    {
                        await ResumeOneAsync(pending, linked.Token);
                    }
                    catch (Exception ex)
                    {
                        // The per-resume path already converts known failure modes (asset-details acquisition failure,
                        // cancellation, resumer throw) into an outcome. This catch is the safety net so a rare
                        // fall-through cannot fault Task.WhenAll.
                        _logger.LogError(ex,
                            "Unexpected error resuming path {Path}; leaving manifest for next boot to retry",
                            pending.Manifest.PathWhenOpened);
                    }
                });
                // Because each task catches its own exceptions, WhenAll does not fault and
                // completes only after every resume has finished.
                await Task.WhenAll(tasks);
            }
            finally
            {
                // Leaking this linked source leaks a CancellationTokenRegistration on _sdkCancelCts pinning
                // this pass's per-resume state past UnmountAsync teardown. Matters on reconfigure and tests.
                linked?.Dispose();
            }
        }

        public async Task CancelAndDeleteManifestsAsync()
        {
            var uploadManifests = await _manifestRepo.FindAllAsync(CancellationToken.None);
            foreach (var manifest in uploadManifests)
            {
                _manifestRepo.DeleteManifest(manifest.FileNodeId);
            }

            await _resumablePendingOpRepository.DeleteAllAsync(CancellationToken.None);
            _assetIdMappingRepository.DeleteAll(CancellationToken.None);
            // Cancelling only after the deletes means resumes that end on this cancel see
            // IsCancellationRequested as true in the catch filters and map to CancelledBySdk
            // rather than Deferred.
            await _sdkCancelCts.CancelAsync();
        }

        /// <summary>
        /// The identity is created with known details before enqueueing, and the ClientId is
        /// counted to match the Decrement in ResumeOneAsync.
        /// </summary>
        private void EnqueueWithAssetMapping(ResumableUploadManifest manifest, AssetUploadDetails uploadDetails)
        {
            _fileNodeIdentityRepo.CreateForResumableFile(manifest.FileNodeId, uploadDetails);
            _resumableClientIds.Add(manifest.ClientId);
            _pendingResume.Enqueue(new PendingResume(manifest, uploadDetails));
        }

        /// <summary>
        /// Every intent that could be read is deleted, orphaned or not. An intent is orphaned when
        /// no manifest with its FileNodeId was discovered by any pass of this instance. Unreadable
        /// intent files are dropped by ReadAllIntentsAsync, so they are neither reported nor
        /// deleted here.
        /// </summary>
        private async Task CleanupOrphanedIntentsAsync(IReadOnlyCollection<string> intentPaths, CancellationToken token)
        {
            var intents = await _intentRepo.ReadAllIntentsAsync(intentPaths, token);
            foreach (var intent in intents)
            {
                if (!_discoveredFileNodeIds.ContainsKey(intent.FileNodeId))
                {
                    _logger.LogError(
                        "Orphaned upload intent found for {Path} (FileNodeId={FileNodeId}): an intent file was written but no resume manifest exists.",
                        intent.PathWhenOpened, intent.FileNodeId);
                    _errorsRepository.Add(new FileSystemError
                    {
                        Type = FileSystemErrorType.UploadInterrupted, Path = intent.PathWhenOpened, Date = _timeSource.Now()
                    });
                }

                _intentRepo.DeleteIntent(intent.FileNodeId);
            }
        }

        /// <summary>
        /// Example: parts A (a copy part with a 4 MiB chunk) and B (chunks of 5 and 3 MiB) add 8
        /// MiB to ResumingBytes for the duration of the resume.
        /// </summary>
        private async Task ResumeOneAsync(PendingResume pending, CancellationToken token)
        {
            var manifest = pending.Manifest;
            long uploadBytes = ComputeUploadBytes(manifest);
            _resumingBytes.Add(uploadBytes);
            _activeResumeCount.Increment();
            try
            {
                // HandleOutcome runs inside the try block, so the counters are still lowered if a
                // delete throws. That exception reaches the safety-net catch in ResumeAllAsync.
                var outcome = await ResolveAndResumeAsync(pending, token);
                HandleOutcome(outcome, manifest);
            }
            finally
            {
                _resumingBytes.Subtract(uploadBytes);
                _activeResumeCount.Decrement();
                _resumableClientIds.Decrement(manifest.ClientId);
            }
        }

        private async Task<ResumeOutcome> ResolveAndResumeAsync(PendingResume pending, CancellationToken token)
        {
            // Upload detail are already acquired. Resuming was enqueued directly
            if (pending.Details is { } details)
            {
                return await ResumeWithAsset(pending.Manifest, details, token);
            }

            // Wait until the asset upload details have been resolved. A cancellation here does not delete the
            // manifest unless it came from the SDK's cancelUploads, so the resume can be retried later
            var manifest = pending.Manifest;
            AssetUploadDetails assetUploadDetails;
            try
            {
                // The SDK-cancel catch must stay ahead of the plain OperationCanceledException
                // catch, or SDK cancels would become Deferred and keep their manifests.
                assetUploadDetails = await _fileNodeIdentityRepo
                    .CreateForResumableFileWithoutAsset(manifest.FileNodeId)
                    .WaitForAssetUploadDetails(token);
            }
            catch (OperationCanceledException ex) when (_sdkCancelCts.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Resume cancelled for [{Path}], due to SDK cancelUploads", manifest.PathWhenOpened);
                return ResumeOutcome.CancelledBySdk;
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "Resume cancelled for [{Path}], not deleting manifest", manifest.PathWhenOpened);
                return ResumeOutcome.Deferred;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to acquire asset details for [{Path}]", manifest.PathWhenOpened);
                // This is the only path that removes the resumable asset entry. The Failed outcome
                // then records an UploadError and deletes the manifest.
                _resumableAssetRepository.RemoveByFileNodeId(manifest.FileNodeId);
                return ResumeOutcome.Failed;
            }

            return await ResumeWithAsset(manifest, assetUploadDetails, token);
        }

        /// <summary>
        /// The manifest is deleted for every outcome except Deferred.
        /// </summary>
        private void HandleOutcome(ResumeOutcome outcome, ResumableUploadManifest manifest)
        {
            switch (outcome)
            {
                case ResumeOutcome.Resolved:
                    _manifestRepo.DeleteManifest(manifest.FileNodeId);
                    return;
                case ResumeOutcome.Failed:
                    // Non-transient resume failures (missing local source, perm issue) reach here; avoid retry loop by deleting manifest
                    _logger.LogError(
                        "Failed resume for {FileNodeId} at {Path}. Recording UploadError and deleting the resume manifest.",
                        manifest.FileNodeId, manifest.PathWhenOpened);
                    RecordUploadError(manifest.PathWhenOpened);
                    _manifestRepo.DeleteManifest(manifest.FileNodeId);
                    return;
                case ResumeOutcome.CancelledBySdk:
                    // Uploads were cancelled by the SDK; delete the manifest so it isn't retried
                    _manifestRepo.DeleteManifest(manifest.FileNodeId);
                    return;
                case ResumeOutcome.Deferred:
                    // Cancelled by teardown; the manifest is kept so the resume is retried next boot
                    return;
                default:
                    throw new UnreachableException($"Unhandled {nameof(ResumeOutcome)}: {outcome}");
            }
        }

        // AssetUploadDetails is resolved from the mapping repository for previously mapped files or awaited from the file node identity for new ones
        private async Task<ResumeOutcome> ResumeWithAsset(
            ResumableUploadManifest manifest, AssetUploadDetails assetUploadDetails, CancellationToken token)
        {
            try
            {
                var resumeResult = await _resumer.ResumeAsync(manifest, assetUploadDetails, token);
                // An unknown result throws SwitchExpressionException inside the try block, which
                // the generic catch below turns into Failed.
                return resumeResult switch
                {
                    AssetResumeResult.Resolved => ResumeOutcome.Resolved,
                    AssetResumeResult.Failed => ResumeOutcome.Failed,
                    _ => throw new SwitchExpressionException(resumeResult)
                };
            }
            // SDK cancelUploads cancels _sdkCancelCts, so anything the resumer was awaiting can surface as
            // OperationCanceledException. Route to CancelledBySdk (delete manifest).
            // Without this branch SDK cancel falls through the catch below to Failed and writes a spurious UploadError.
            catch (OperationCanceledException ex) when (_sdkCancelCts.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Resume cancelled for {AssetId}, due to SDK cancelUploads", assetUploadDetails.AssetId);
                return ResumeOutcome.CancelledBySdk;
            }
            // Only the token-cancelled cases land here; throws for other causes fall through to the Failed catch below
            // The manifest is kept so a deferred resume retries next mount
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "Resume cancelled for {AssetId}, not deleting manifest", assetUploadDetails.AssetId);
                return ResumeOutcome.Deferred;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Resume threw for {AssetId}", assetUploadDetails.AssetId);
                return ResumeOutcome.Failed;
            }
        }
        /// <summary>
        /// Every member must be handled in HandleOutcome; an unhandled one throws
        /// UnreachableException there.
        /// </summary>
        private enum ResumeOutcome
        {
            Resolved,
            Failed,
            CancelledBySdk,
            Deferred
        }

        private void RecordUploadError(string path)
        {
            var syntheticError = new FileSystemError
            {
                Type = FileSystemErrorType.UploadError,
                Path = path,
                Date = _timeSource.Now()
            };
            _errorsRepository.Add(syntheticError);
        }

        // Sum lengths from all non-copy parts; copy parts need no upload
        private static long ComputeUploadBytes(ResumableUploadManifest manifest) =>
            manifest.Parts.Where(it => !it.IsCopy).SelectMany(p => p.Chunks).Sum(c => c.SizeBytes);

        // Records the failed replay as an error and drops its manifest so it isn't replayed again
        private void HandleFailedReplay(IResumablePendingOpManifest op)
        {
            _logger.LogError(
                "Unable to replay operation: OpId: {OpId}, Path: {PathWhenOpened}, OpType: {Type}",
                op.Id,
                op.PathWhenOpened,
                op.Type);

            var error = new FileSystemError
            {
                Type = ReplayFailureErrorType(op),
                Path = op.PathWhenOpened,
                Date = _timeSource.Now()
            };
            _errorsRepository.Add(error);
            DropManifest(op);
        }

        private void DropManifest(IResumablePendingOpManifest op)
        {
            switch (op)
            {
                case ResumableUploadManifest upload:
                    _manifestRepo.DeleteManifest(upload.FileNodeId);
                    break;
                default:
                    // Metadata op deletion is queued, while upload manifests are deleted directly.
                    _resumablePendingOpRepository.EnqueueDelete(op.Id);
                    break;
            }
        }

        /// <summary>
        /// Upload manifests and any unlisted op type map to UploadError.
        /// </summary>
        private static FileSystemErrorType ReplayFailureErrorType(IResumablePendingOpManifest op) =>
            op switch
            {
                ResumableRenameOpManifest => FileSystemErrorType.RenameError,
                ResumableDeleteOpManifest => FileSystemErrorType.DeleteError,
                ResumableCreateDirectoryOpManifest => FileSystemErrorType.CreateError,
                ResumableCreateSymlinkOpManifest => FileSystemErrorType.CreateError,
                ResumableSetLastModifiedAtOpManifest => FileSystemErrorType.WriteError,
                _ => FileSystemErrorType.UploadError
            };
    }
}
