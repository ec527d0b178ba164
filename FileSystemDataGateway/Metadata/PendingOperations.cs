/*
 * Queues metadata changes (file, directory and symlink creates, renames, deletes and last-modified
 * updates) in memory, persists them in the background, and lets reads overlay changes that are not
 * yet persisted onto fetched data. Each Enqueue method runs under the instance lock: it links the
 * new operation to an antecedent on the same identities, records a resumable manifest, puts the
 * operation on both the pending list and the not-ready list, and signals the event channel. One
 * background loop answers each signal by moving operations that report IsReadyToPersist into a
 * prioritized channel and dropping failed or cancelled ones. A second loop drains that channel,
 * persists each operation on its own task under a semaphore slot, then removes it and signals
 * again so that operations depending on it can become ready. Trackers and reference-counted
 * timestamp caches hold per-identity state for ApplyPendingChangesToFileNode, and Remove unwinds
 * that state.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Auth;
using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.Metadata.Operations;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata;

public class PendingOperations : IPendingOperations, IAsyncDisposable
{
    private readonly IFrameApiClient _frameApiClient;
    private readonly IMetadataReadCache _metadataReadCache;
    private readonly DriveConfig _driveConfig;
    private readonly ITimeSource _timeSource;
    /// <summary>
    /// Passed to every DeleteOperation created here; defaults to 100 ms when the constructor gets
    /// no value.
    /// </summary>
    private readonly TimeSpan _deleteTimeout;
    private readonly FileSystemErrorsRepository _errorsRepository;
    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepository;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepository;
    private readonly IAssetIdMappingRepository _assetIdMappingRepository;
    private readonly ILogger<PendingOperations> _logger;
    /// <summary>
    /// Limits how many persists run at once; the loop takes one slot per operation, and the default
    /// regulator has DefaultParallelism slots.
    /// </summary>
    private readonly DynamicSemaphore _persistRequestRegulator;
    private const int DefaultParallelism = 5;

    /// <summary>
    /// Holds operations that are ready to persist, ordered by PriorityComparer rather than by
    /// arrival; being unbounded, TryWrite fails only after the writer is completed in DisposeAsync.
    /// </summary>
    private readonly Channel<IMetadataOperation> _operationsReadyToPersist =
        Channel.CreateUnboundedPrioritized<IMetadataOperation>(
            new UnboundedPrioritizedChannelOptions<IMetadataOperation>
            {
                Comparer = OperationComparer.PriorityComparer
            });
    private readonly IAssetFetcher _assetFetcher;
    /// <summary>
    /// When set, ProcessOperation awaits this task before each persist; when null, persists run at
    /// once.
    /// </summary>
    private TaskCompletionSource? _pauseProcessingForTests;

    /// <summary>
    /// Number of operations in _operations; it changes only inside the synchronized
    /// EnqueueOperation and Remove.
    /// </summary>
    public int Count { get; private set; } = 0;

    public int NotReadyCount { get; private set; } = 0;

    /// <summary>
    /// Wake-up signal for the transition loop; the bool value is ignored, and only the arrival of
    /// an item matters.
    /// </summary>
    private readonly Channel<bool> _operationCompletedEvents =
        Channel.CreateUnbounded<bool>();
    private readonly AssetStatusWatcher _statusWatcher;
    /// <summary>
    /// Cancels both background loops and is handed to every PersistAsync call, so disposal also
    /// interrupts persists that are in flight.
    /// </summary>
    private readonly CancellationTokenSource _disposeTokenSource = new();
    /// <summary>
    /// Newest first, because EnqueueOperation inserts at index 0; the list is immutable, so readers
    /// can take a snapshot without the lock.
    /// </summary>
    private ImmutableList<IMetadataOperation> _operations = ImmutableList<IMetadataOperation>.Empty;
    /// <summary>
    /// Operations not yet passed to the persist channel, kept in arrival order; an operation sits
    /// in both lists until it is handed off.
    /// </summary>
    private ImmutableList<IMetadataOperation> _operationsNotReady = ImmutableList<IMetadataOperation>.Empty;
    private readonly PendingDeleteTracker _deleteTracker = new();
    private readonly PendingCreateTracker _createTracker = new();
    /// <summary>
    /// Reference counted per parent: each enqueue adds one reference for every parent it names, and
    /// Remove releases one for every entry in ParentIdentitiesForTimestampUpdates.
    /// </summary>
    private readonly ReferenceCountedCache<IFileNodeIdentity, DateTimeOffset> _parentIdentityTimestamps = new();
    /// <summary>
    /// Same reference counting for SetLastModifiedAt operations, keyed by the file whose time is
    /// set.
    /// </summary>
    private readonly ReferenceCountedCache<IFileNodeIdentity, DateTimeOffset> _setLastModifiedIdentityTimestamps = new();
    private readonly PendingRenameTracker _renameTracker = new();
    private readonly IUploadCancellationCleaner _uploadCancellationCleaner;
    private readonly IResumablePendingOpRepository _resumablePendingOpRepository;
    private readonly OpIdGenerator _opIdGenerator = new();
    /// <summary>
    /// Incremented only for directory and symlink creates, not file creates, and decremented for
    /// those same types in Remove; it feeds HasPendingOperationsWithoutChangeQueue.
    /// </summary>
    private int _pendingCreatesWithoutChangeQueueCount;
    /// <summary>
    /// Used as a set, with the byte value unused, so that DisposeAsync can wait for persist tasks
    /// that are still running.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _inFlightOperationTasks = new();
    private readonly TimeSpan _disposeTimeout;
    /// <summary>
    /// Makes the body of DisposeAsync run once, even if it is called again or from several threads.
    /// </summary>
    private readonly ThreadSafeFlag _isDisposed = new();

    /// <summary>True when background processing has pipeline work that FetchChildren
    /// must collaborate with (renames, deletes, or pending creates with change queue
    /// entries that would reset mock time).</summary>
    public bool HasPendingOperationsWithoutChangeQueue => _renameTracker.Count > 0 || _deleteTracker.Count > 0 || _pendingCreatesWithoutChangeQueueCount > 0;

    /// <summary>Dynamic persist semaphore metrics.</summary>
    public long InFlightOperationCount => _persistRequestRegulator.SlotsInUse;
    /// <summary>
    /// Configured limit of the regulator, as opposed to the slots now in use shown above.
    /// </summary>
    public long TargetMaxConcurrentOperations => _persistRequestRegulator.TargetTotalSlots;

    /// <summary>
    /// Test-only: after calling, background persist operations block until
    /// <see cref="ResumeProcessingForTests"/> is called.
    /// </summary>
    public void PauseProcessingForTests()
    {
        // RunContinuationsAsynchronously stops TrySetResult in ResumeProcessingForTests from
        // running every waiting persist inline on the caller's thread.
        _pauseProcessingForTests = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Test-only: resumes processing after a <see cref="PauseProcessingForTests"/> call.
    /// </summary>
    public void ResumeProcessingForTests()
    {
        // Does nothing if processing was never paused; the completed source stays in place, so
        // later persists pass straight through until the next pause.
        _pauseProcessingForTests?.TrySetResult();
    }

    /// <summary>
    /// Both background loops start only at the end, after every field they read has been assigned.
    /// </summary>
    public PendingOperations(
        IFrameApiClient frameApiClient,
        IMetadataReadCache metadataReadCache,
        DriveConfig driveConfig,
        ITimeSource timeSource,
        FileSystemErrorsRepository errorsRepository,
        IFileNodeIdentityRepository fileNodeIdentityRepository,
        IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepository,
        ILoggerFactory loggerFactory,
        IAssetFetcher assetFetcher,
        AssetStatusWatcher statusWatcher,
        IUploadCancellationCleaner uploadCancellationCleaner,
        IResumablePendingOpRepository resumablePendingOpRepository,
        IAssetIdMappingRepository assetIdMappingRepository,
        DynamicSemaphore? persistRequestRegulator = null,
        TimeSpan? deleteTimeout = null,
        TimeSpan? disposeTimeout = null)
    {
        // Bounds how long DisposeAsync waits for in-flight persists; the default is 10 seconds.
        _disposeTimeout = disposeTimeout ?? TimeSpan.FromSeconds(10);
        _statusWatcher = statusWatcher;
        _uploadCancellationCleaner = uploadCancellationCleaner;
        _resumablePendingOpRepository = resumablePendingOpRepository;
        _assetIdMappingRepository = assetIdMappingRepository;
        _frameApiClient = frameApiClient;
        _metadataReadCache = metadataReadCache;
        _driveConfig = driveConfig;
        _timeSource = timeSource;
        _deleteTimeout = deleteTimeout ?? TimeSpan.FromMilliseconds(100);
        _errorsRepository = errorsRepository;
        _fileNodeIdentityRepository = fileNodeIdentityRepository;
        _encryptionKeyRepository = encryptionKeyRepository;
        _assetFetcher = assetFetcher;
        _logger = loggerFactory.CreateLogger<PendingOperations>();
        // Without an injected regulator, a private one is created with DefaultParallelism (5)
        // slots.
        if (persistRequestRegulator is null)
        {
            _persistRequestRegulator = new DynamicSemaphore();
            _persistRequestRegulator.SetTotalSlotCount(DefaultParallelism);
        }
        else
        {
            _persistRequestRegulator = persistRequestRegulator;
        }
        // Fire-and-forget: both loops run until _disposeTokenSource is cancelled, and each catches
        // its own per-item errors.
        _ = Task.Run(RunTransitionOperationsReadyToPersistLoop);
        _ = Task.Run(RunPersistOperationsLoop);
    }

    /// <summary>
    /// The order matters: cancelling first tells the loops and persists to stop, completing the
    /// channels makes later TryWrite calls no-ops, and the token source is disposed only after the
    /// bounded wait.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_isDisposed.TrySet())
        {
            return;
        }

        await _disposeTokenSource.CancelAsync();
        _operationsReadyToPersist.Writer.TryComplete();
        _operationCompletedEvents.Writer.TryComplete();

        // Takes a copy because each task removes itself from the dictionary in TrackUntilComplete
        // as it finishes.
        var inFlightOperationTasksCopy = _inFlightOperationTasks.Keys.ToArray();
        if (inFlightOperationTasksCopy.Length > 0)
        {
            try
            {
                await Task.WhenAll(inFlightOperationTasksCopy).WaitAsync(_disposeTimeout);
            }
            catch (Exception e)
            {
                // The loops could be stuck retrying HTTP calls against a FrameApi instance
                // that's slow to come back. Log the timeout and move on rather than hanging
                // the host's graceful shutdown indefinitely.
                _logger.LogWarning(e, "Timed out waiting for in flight pending operations");
            }
        }

        _disposeTokenSource.Dispose();
    }

    /// <summary>
    /// Returns the id and timestamp it used, so that a caller can record them and later replay the
    /// same operation with identical values.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public PendingOpReplayInfo EnqueueCreateFile(
        string pathWhenOpened,
        UploadingFile identity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        IFileNodeIdentity? originalFileNodeIdentity,
        bool originalAssetIdIsZeroBytes = false,
        PendingOpReplayInfo? replayOptions = null)
    {
        // Looks through the pending operations for an earlier one that touches the parent or this
        // new identity, so the create persists after it.
        var antecedent = PendingOperationsExtensions.FindAntecedent(_operations, [parentFileNodeIdentity, identity]);
        // On replay the stored timestamp and id are reused, so the replayed operation keeps its
        // original order and identity.
        var timestamp = replayOptions?.Timestamp ?? _timeSource.Now();
        var operation = new CreateFileOperation(pathWhenOpened, identity, parentFileNodeIdentity, fileName,
            timestamp, originalFileNodeIdentity, _fileNodeIdentityRepository, _encryptionKeyRepository,
            _assetIdMappingRepository,
            originalAssetIdIsZeroBytes,
            _logger,
            Id: replayOptions?.Id ?? _opIdGenerator.GenerateOpId(),
            antecedent);
        // The parent timestamp is bumped only for a brand-new file; when originalFileNodeIdentity
        // is set, the file replaces an existing one and no parent reference is added.
        EnqueueOperation(operation, timestamp,
            originalFileNodeIdentity is null ? [parentFileNodeIdentity] : []);
        // Lets TryGetPendingCreateFileNode return the node before the create is persisted; Remove
        // untracks it.
        _createTracker.Track(identity, operation.FileNode);
        _uploadCancellationCleaner.Track(identity);
        return new PendingOpReplayInfo { Id = operation.Id, Timestamp = timestamp };
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void EnqueueCreateDirectory(
        string pathWhenOpened,
        UploadingDirectory fileNodeIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string directoryName,
        PendingOpReplayInfo? replayInfo = null)
    {
        var antecedent = PendingOperationsExtensions.FindAntecedent(_operations, [parentFileNodeIdentity, fileNodeIdentity]);
        var timestamp = replayInfo?.Timestamp ?? _timeSource.Now();
        var operation = new CreateDirectoryOperation(
            pathWhenOpened, fileNodeIdentity, parentFileNodeIdentity, directoryName,
            timestamp,
            _fileNodeIdentityRepository,
            _assetIdMappingRepository,
            _uploadCancellationCleaner,
            _logger,
            Id: replayInfo?.Id ?? _opIdGenerator.GenerateOpId(),
            antecedent);
        EnqueueOperation(operation, timestamp, [parentFileNodeIdentity]);
        _createTracker.Track(fileNodeIdentity, operation.FileNode);
        // Counts toward HasPendingOperationsWithoutChangeQueue until Remove decrements it.
        _pendingCreatesWithoutChangeQueueCount++;
        _uploadCancellationCleaner.Track(fileNodeIdentity);
    }

    /// <param name="originalFileNodeIdentity">
    /// The identity of any file previously at the destination that the rename would
    /// overwrite. When passed explicitly, the <see cref="PendingDeleteTracker"/>
    /// cancellation does not run and the caller's value is used as is.
    /// </param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void EnqueueRename(
        string pathWhenOpened,
        IFileNodeIdentity fileNodeIdentity,
        IFileNodeIdentity sourceParentIdentity,
        string oldName,
        IFileNodeIdentity destinationParentIdentity,
        string newName,
        IFileNodeIdentity? originalFileNodeIdentity,
        PendingOpReplayInfo? replayInfo = null)
    {
        // With no explicit value, a pending delete of newName under the destination is cancelled,
        // and its identity becomes the file this rename overwrites.
        originalFileNodeIdentity ??= _deleteTracker.CancelPrecedingDelete(destinationParentIdentity, newName);
        var antecedent = PendingOperationsExtensions.FindAntecedent(_operations, [sourceParentIdentity, fileNodeIdentity]);
        // A second antecedent chain covers the overwritten target at the destination, so the
        // rename also waits for pending work on that file.
        var originalAntecedent = PendingOperationsExtensions.FindAntecedent(_operations, [destinationParentIdentity, originalFileNodeIdentity]);
        var timestamp = replayInfo?.Timestamp ?? _timeSource.UtcNow();
        var renameOperation = new RenameOperation(pathWhenOpened,
            FileNodeIdentity: fileNodeIdentity, SourceParentIdentity: sourceParentIdentity,
            OldName: oldName,
            DestinationParentIdentity: destinationParentIdentity, NewName: newName,
            OriginalFileNodeIdentity: originalFileNodeIdentity,
            Timestamp: timestamp,
            antecedent, originalAntecedent,
            Id: replayInfo?.Id ?? _opIdGenerator.GenerateOpId());
        // Recorded before enqueueing; ApplyPendingChangesToFileNode reads the latest edge to
        // report the new parent and name before the rename persists.
        _renameTracker.Track(fileNodeIdentity, destinationParentIdentity, newName, renameOperation);
        // Both the source and destination parents get a timestamp reference, because both
        // directory listings change.
        EnqueueOperation(renameOperation, timestamp, [sourceParentIdentity, destinationParentIdentity]);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void EnqueueDelete(
        string pathWhenOpened,
        IFileNodeIdentity fileNodeIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        bool isDirectory,
        PendingOpReplayInfo? replayInfo = null)
    {
        var antecedent = PendingOperationsExtensions.FindAntecedent(_operations, [parentFileNodeIdentity, fileNodeIdentity]);
        var timestamp = replayInfo?.Timestamp ?? _timeSource.UtcNow();
        var deleteOperation = new DeleteOperation(
            pathWhenOpened, fileNodeIdentity, parentFileNodeIdentity, fileName, isDirectory, timestamp, antecedent, _timeSource,
            () => _operationCompletedEvents.Writer.WriteAsync(true).AsTask(),
            opId: replayInfo?.Id ?? _opIdGenerator.GenerateOpId(),
            _deleteTimeout);
        // Tracked so that a later EnqueueRename onto the same parent and name can cancel this
        // delete through CancelPrecedingDelete.
        _deleteTracker.Track(deleteOperation);
        EnqueueOperation(deleteOperation, timestamp, [parentFileNodeIdentity]);
    }

    /// <summary>
    /// Enqueues a symlink create.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void EnqueueCreateSymlink(
        string pathToSymlink,
        SymlinkSource source,
        UploadingFile fileNodeIdentity,
        IFileNodeIdentity parentFileNodeIdentity,
        string fileName,
        PendingOpReplayInfo? replayInfo = null)
    {
        var antecedent = PendingOperationsExtensions.FindAntecedent(_operations, [parentFileNodeIdentity, fileNodeIdentity]);
        var timestamp = replayInfo?.Timestamp ?? _timeSource.Now();
        var op = new CreateSymlinkOperation(source, fileNodeIdentity, parentFileNodeIdentity, fileName,
            timestamp,
            _fileNodeIdentityRepository, _assetIdMappingRepository, _uploadCancellationCleaner,
            pathToSymlink, antecedent, _statusWatcher, Id: replayInfo?.Id ?? _opIdGenerator.GenerateOpId());
        EnqueueOperation(op, timestamp, [parentFileNodeIdentity]);
        // As with directories, the symlink create is tracked for node lookups and counted toward
        // HasPendingOperationsWithoutChangeQueue.
        _createTracker.Track(fileNodeIdentity, op.FileNode);
        _pendingCreatesWithoutChangeQueueCount++;
        _uploadCancellationCleaner.Track(fileNodeIdentity);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void EnqueueSetLastModifiedAt(
        string pathWhenOpened,
        DateTimeOffset lastModifiedAt,
        IFileNodeIdentity fileNodeIdentity,
        PendingOpReplayInfo? replayInfo = null)
    {
        // The antecedent is searched on the file alone, since this operation does not change any
        // directory.
        var antecedent = PendingOperationsExtensions.FindAntecedent(_operations, [fileNodeIdentity]);
        var timestamp = replayInfo?.Timestamp ?? _timeSource.Now();
        EnqueueOperation(
            new SetLastModifiedAtOperation(
                fileNodeIdentity,
                lastModifiedAt,
                timestamp,
                pathWhenOpened,
                antecedent,
                Id: replayInfo?.Id ?? _opIdGenerator.GenerateOpId()),
            timestamp,
            []);
        // ApplyPendingChangesToFileNode uses this value only when it is later than the node's
        // current LastModifiedAt.
        _setLastModifiedIdentityTimestamps.AddOrUpdate(fileNodeIdentity, lastModifiedAt);
    }

    /// <summary>
    /// Synchronized locks are re-entrant, so the public Enqueue methods can call this while already
    /// holding the same lock.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void EnqueueOperation(
        IMetadataOperation operation,
        DateTimeOffset timestamp,
        IFileNodeIdentity[] parentIdentities)
    {
        // The manifest is written to the resumable repository before the operation enters memory;
        // an operation whose manifest is null is not recorded for resumption.
        var manifest = operation.BuildResumableManifest();
        if (manifest is not null)
        {
            _resumablePendingOpRepository.Enqueue(manifest, operation.ReferencedIdentities);
        }
        // Inserting at index 0 keeps _operations newest first; readers that need oldest first call
        // Reverse.
        _operations = _operations.Insert(0, operation);
        Count++;
        foreach (var parentIdentity in parentIdentities)
        {
            _parentIdentityTimestamps.AddOrUpdate(parentIdentity, timestamp);
        }
        _operationsNotReady = _operationsNotReady.Add(operation);
        NotReadyCount++;
        // Signals the transition loop so that an operation that is already ready moves to the
        // persist channel without waiting for another event.
        _operationCompletedEvents.Writer.TryWrite(true);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public FileNode? TryGetPendingCreateFileNode(IFileNodeIdentity fileNodeIdentity) =>
        _createTracker.TryGet(fileNodeIdentity);

    /// <summary>
    /// Applies pending changes to a directory's children listing.
    /// Takes a snapshot of <c>_operations</c>, then invokes the caller-supplied fetch callback
    /// to obtain authoritative children (e.g. from frame-api / WDS), then applies operations
    /// with asset-id merging. The merge concerns are encapsulated here so callers don't need
    /// to repeat the snapshot/dedup boilerplate.
    /// </summary>
    /// <param name="parentFileNodeIdentity">Identity of the directory being listed.</param>
    /// <param name="fetchChildrenAsync">Callback that performs the WDS / cache / repository fetch.
    /// Returned list is treated as the authoritative children set before op-overlay applies.</param>
    /// <param name="token">Caller's cancellation token. Forwarded to the version stack lookups
    /// used for asset-id merging.</param>
    public async Task<List<(string Name, IFileNodeIdentity FileNodeIdentity)>> ApplyPendingChangesToChildrenAsync(
        IFileNodeIdentity parentFileNodeIdentity,
        Func<Task<List<(string Name, IFileNodeIdentity FileNodeIdentity)>>> fetchChildrenAsync,
        CancellationToken token)
    {
        // The snapshot is taken before the fetch, so an operation that finishes and is removed
        // while the fetch runs is still overlaid. Reversing it applies the oldest operation first,
        // so later operations override earlier ones.
        var operationsCopy = _operations.Reverse();
        var children = await fetchChildrenAsync();
        foreach (var operation in operationsCopy)
        {
            await operation.ApplyPendingChangesToChildrenAsync(
                parentFileNodeIdentity,
                children,
                GetEquivailantIdentitiesAsync);
        }
        return children;

        // Returns every identity in the asset's version stack, so an operation that names one
        // version matches a child listed under another. Without an asset id or a found stack, it
        // returns the identity alone.
        async Task<HashSet<IFileNodeIdentity>> GetEquivailantIdentitiesAsync(IFileNodeIdentity identity)
        {
            if (!identity.TryGetAssetId(out var assetId))
            {
                return [identity];
            }
            var versionStackResult = await _assetFetcher.TryGetVersionStackAsync(assetId, token);
            if (versionStackResult is not VersionStackResult.Found found)
            {
                return [identity];
            }
            return found.VersionStack
                .Select(it => _fileNodeIdentityRepository.GetOrAddForAssetId(it.Id))
                .ToHashSet();
        }
    }

    /// <summary>
    /// Each timestamp source can only raise LastModifiedAt, never lower it. For example, a node at
    /// 10:00 with a pending child create at 10:05 becomes 10:05, while a pending set-last-modified
    /// to 09:00 leaves it at 10:05. The rename edge then replaces both the parent and the name.
    /// </summary>
    public FileNode ApplyPendingChangesToFileNode(FileNode fileNode)
    {
        if (_parentIdentityTimestamps.TryGetValue(fileNode.FileNodeIdentity, out var timestamp)
            && timestamp > fileNode.LastModifiedAt)
        {
            fileNode = fileNode with { LastModifiedAt = timestamp };
        }
        if (_renameTracker.TryGetLatestEdge(fileNode.FileNodeIdentity, out var newParent, out var newName))
        {
            fileNode = fileNode with
            {
                ParentFileNodeIdentity = newParent,
                FileName = newName
            };
        }
        if (_setLastModifiedIdentityTimestamps.TryGetValue(fileNode.FileNodeIdentity, out var lastModifiedTimestamp)
            && lastModifiedTimestamp > fileNode.LastModifiedAt)
        {
            fileNode = fileNode with { LastModifiedAt = lastModifiedTimestamp };
        }
        return fileNode;
    }

    /// <summary>
    /// Runs one transition pass per event; errors are logged so that the loop keeps consuming later
    /// events.
    /// </summary>
    private Task RunTransitionOperationsReadyToPersistLoop()
    {
        return _operationCompletedEvents.Reader.ConsumeUntilCancelledAsync(_ =>
        {
            try
            {
                TransitionOperationsReadyToPersist();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to transition operations ready to persist: {ExMessage}", e.Message);
            }
        }, _disposeTokenSource.Token, _logger);
    }

    private void TransitionOperationsReadyToPersist()
    {
        // The foreach enumerates the list instance it read when it started, so RemoveNotReady
        // swapping the field does not disturb it. Failed operations, and cancelled ones already at
        // Saved status, leave both lists here.
        foreach (var notReadyOperation in _operationsNotReady.Where(op => op.IsFailed || (op is {IsCanceled: true } && op.Status == OperationStatus.Saved)))
        {
            Remove(notReadyOperation);
            RemoveNotReady(notReadyOperation);
        }

        // Reads the field again, so operations dropped in the first pass are not considered here.
        foreach (var operation in _operationsNotReady.Where(operation => operation.IsReadyToPersist))
        {
            // A cancelled delete that has become ready is completed and dropped without any
            // persist call.
            if (operation is DeleteOperation deleteOp && deleteOp.IsCanceled)
            {
                deleteOp.CompleteCancellation();
                Remove(deleteOp);
            }
            else
            {
                _operationsReadyToPersist.Writer.TryWrite(operation);
            }
            // Every ready operation leaves the not-ready list, whether it was queued to persist or
            // dropped as a cancelled delete.
            RemoveNotReady(operation);
        }
    }

    private Task RunPersistOperationsLoop()
    {
        return _operationsReadyToPersist.Reader.ConsumeUntilCancelledAsync(async operation =>
        {
            // Acquire a dynamic operation lane before forking, so work stops running
            // beyond the lowered target once in-flight slots are released.
            var slot = await _persistRequestRegulator.AcquireSlotAsync(_disposeTokenSource.Token);
            // The persist runs on its own task, so the loop can take the next operation while
            // slots remain free.
            var task = Task.Run(async () =>
            {
                // The slot is released when the task ends, whether the persist succeeds or throws.
                using var heldSlot = slot;
                try
                {
                    await ProcessOperation(operation);
                }
                catch (Exception e)
                {
                    // Catch so a single bad operation does not kill the loop, which would
                    // stop all subsequent uploads after the agent comes back online.
                    _logger.LogError(e, $"Failed to process {{operation}}", operation.GetType());
                    // Records a user-visible error; a ProxyAuthenticationException maps to
                    // ProxyAuthError, and any other exception uses the operation's own ErrorType.
                    _errorsRepository.Add(new FileSystemError
                    {
                        Type = e is ProxyAuthenticationException ? FileSystemErrorType.ProxyAuthError : operation.ErrorType,
                        Path = operation.PathWhenOpened,
                        Date = _timeSource.Now()
                    });
                }
                finally
                {
                    // Removal happens on success and on failure alike, and the signal lets
                    // operations whose antecedent was this one be re-checked for readiness.
                    Remove(operation);
                    _operationCompletedEvents.Writer.TryWrite(true);
                }
            });
            // Not awaited, so the loop is not blocked; the tracking task registers the persist
            // task for DisposeAsync.
            _ = TrackUntilComplete(task);
        }, _disposeTokenSource.Token, _logger);
    }

    /// <summary>
    /// Keeps the task in _inFlightOperationTasks for exactly as long as it runs, removing it
    /// whatever the outcome.
    /// </summary>
    private async Task TrackUntilComplete(Task task)
    {
        _inFlightOperationTasks.TryAdd(task, 0);
        try
        {
            await task;
        }
        finally
        {
            _inFlightOperationTasks.TryRemove(task, out _);
        }
    }

    private async Task ProcessOperation(IMetadataOperation operation)
    {
        // Test gate: this waits only while a pause source is set and not yet completed.
        await (_pauseProcessingForTests?.Task ?? Task.CompletedTask);
        // The dispose token lets DisposeAsync cancel a persist that is in flight.
        await operation.PersistAsync(_frameApiClient, _metadataReadCache,
            _driveConfig, _disposeTokenSource.Token);
    }

    /// <summary>
    /// Can be called more than once for the same operation, for example from the transition loop
    /// and from the persist finally block.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void Remove(IMetadataOperation operation)
    {
        // ImmutableList.Remove returns the same instance when the item is absent, and the check
        // below uses this to return early without decrementing Count twice or releasing tracker
        // state twice.
        var removed = _operations.Remove(operation);
        if (ReferenceEquals(removed, _operations))
        {
            return;
        }

        // Drops the resumable record for this operation, so it is not replayed later.
        _resumablePendingOpRepository.EnqueueDelete(operation.Id);

        switch (operation)
        {
            case DeleteOperation deleteOp:
                _deleteTracker.Untrack(deleteOp);
                break;
            case ICreateOperation create:
                _createTracker.Untrack(create.FileIdentity);
                // Only directory and symlink creates were counted in
                // _pendingCreatesWithoutChangeQueueCount, so only they decrement it.
                if (create is CreateDirectoryOperation or CreateSymlinkOperation)
                {
                    _pendingCreatesWithoutChangeQueueCount--;
                }
                break;
            case RenameOperation rename:
                _renameTracker.UntrackIfCurrent(rename.FileNodeIdentity, rename);
                break;
            case SetLastModifiedAtOperation setLastModified:
                _setLastModifiedIdentityTimestamps.DecrementOrRemove(setLastModified.FileIdentity);
                break;
        }

        foreach (var parentIdentity in operation.ParentIdentitiesForTimestampUpdates)
        {
            _parentIdentityTimestamps.DecrementOrRemove(parentIdentity);
            // On failure, re-walk the remaining ops on this parent and recompute
            // its timestamp from only successful ops. Otherwise the failed op's
            // timestamp lingers and makes the parent dir appear updated forever.
            if (operation.IsFailed && _parentIdentityTimestamps.TryGetValue(parentIdentity, out _))
            {
                var recomputed = PendingTimestamp.RecomputeParentTimestamps(_operations, parentIdentity);
                if (recomputed is { } value)
                {
                    _parentIdentityTimestamps.SetValue(parentIdentity, value);
                }
                else
                {
                    // When no remaining operation gives a timestamp, the entry is removed
                    // entirely, whatever its reference count.
                    _parentIdentityTimestamps.ForceRemove(parentIdentity);
                }
            }
        }
        // The field is swapped only after all tracker and timestamp state has been updated.
        _operations = removed;
        Count--;
    }

    /// <summary>
    /// Uses the same instance-equality check as Remove, so a second call for the same operation
    /// leaves NotReadyCount unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void RemoveNotReady(IMetadataOperation operation)
    {
        var removed = _operationsNotReady.Remove(operation);
        if (ReferenceEquals(removed, _operationsNotReady))
        {
            return;
        }
        _operationsNotReady = removed;
        NotReadyCount--;
    }

    /// <summary>
    /// Snapshot of the current ops queue in FIFO order (oldest first) for test
    /// assertions. Thread-safe via the underlying immutable list swap.
    /// </summary>
    public IReadOnlyList<IMetadataOperation> OperationsForTesting => _operations.Reverse();

}
