/*
 * Tracks the unsaved changes for one file and hands them to a background uploader. Each open,
 * write and close updates an active set of changes: always a last-modified time, and optionally
 * new content under a freshly minted uploading identity. When the last active handle closes, that
 * set moves onto a persist queue. The queue's consumer first sets the last-modified time through
 * the API client, then completes a multipart upload once the chunks are on local disk. State
 * changes are serialized by one write semaphore. The object disposes itself once no handle is open
 * and nothing is persisting, and any failure clears all pending work.
 */
using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemDataGateway.Parts;
using FileSystemDataGateway.ResumableUploads;
using FrameApi;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FileSystemDataGateway.Metadata.FileNodes;


// Responsibilities:
// - Queue up asset upload requests for threads with open file handles
// - Manage the state of a new file node as the file is being created and filled
// - Dispose/finalize this object when it is no longer needed
// NOT responsible for:
// - Routing uploads to the right thread
// - Actually performing the upload, nor determining what should be uploaded
// - Load balancing queues
// - Error handling/resiliency
// - Access to asset/chunk IDs before they're available
// - Fetching file contents (including unmaterialized parts) when needed

public class FileNodeChangeQueue : IFileNodeChangeQueue
{
    /// <summary>
    /// A random GUID for each instance, separate from any file node ID.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    private readonly Chunks.ChunkConfig _chunkConfig;
    private readonly IPartMath _partMath;
    /// <summary>
    /// Invoked at most once, from the first call to Dispose that gets through the flag.
    /// </summary>
    private readonly Action<FileNodeChangeQueue>? _onDispose;
    private readonly TryFetchFileNode _tryFetchFileNode;
    /// <summary>
    /// Called for every identity minted by a content change, so that identity can be routed back to
    /// this queue.
    /// </summary>
    private readonly AssociateFileNodeToChangeQueue? _associateFileNodeToChangeQueue;
    private readonly IMetadataReadCache _metadataReadCache;
    private readonly IWritablePartRepository _writablePartRepository;
    private readonly IFlushablePartRepository _flushablePartRepository;
    private readonly FileSystemErrorsRepository _fileSystemErrorsRepository;
    private readonly IPendingOperations _pendingOperations;
    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepo;
    private readonly IFrameApiClient _frameApiClient;
    private readonly DriveConfig _driveConfig;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo;
    private readonly IL1Cache _l1Cache;
    private readonly IUploadIntentManager _intents;
    private readonly IResumableUploadManifestWriter _manifestWriter;

    public string LatestFileNodeId => LatestFileNodeIdentity.FileNodeId;
    /// <summary>
    /// Starts as the initial identity and is replaced whenever a new file is initialized or a
    /// content version gets a new uploading identity. Last-modified updates are stamped with
    /// whatever identity is current.
    /// </summary>
    public IFileNodeIdentity LatestFileNodeIdentity { get; private set; }
    public IFileNodeIdentity InitialFileNodeIdentity { get; }
    public bool IsFailed { get; private set; }

    public bool IsDisposed => _isDisposed.Value;

    /// <summary>
    /// Changes gathered while handles are open; null when nothing is pending. It is handed to the
    /// persist queue when the last active handle closes.
    /// </summary>
    private ActiveUpdates? _activeUpdates;
    /// <summary>
    /// Snapshots of the most recently enqueued updates, so readers still see them while active
    /// updates are null. They are cleared only by the matching persist cleanup or by
    /// ClearChangesAsync.
    /// </summary>
    private LastModifiedAtUpdates? _latestPersistingLastModifiedAtUpdates;
    private AssetContentUpdates? _latestPersistingAssetContentUpdates;

    private readonly ThreadSafeFlag _isDisposed = new ThreadSafeFlag();
    /// <summary>
    /// Every identity this queue has owned, reported to the L1 cache as complete on dispose.
    /// </summary>
    private readonly List<IFileNodeIdentity> _associatedFileNodeIdentities = [];
    /// <summary>
    /// A single slot that serializes initialization, writes, closes, failure and post-persist
    /// cleanup.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1);
    /// <summary>
    /// Every handle recorded as open and not yet closed; dispose is blocked while any remain.
    /// </summary>
    private readonly ConcurrentSet<string> _allFileHandleIds = [];
    /// <summary>
    /// Handles that touched the active version; it is enqueued only after all of them have closed.
    /// </summary>
    private readonly ConcurrentSet<string> _activeFileHandleIds = [];
    /// <summary>
    /// Handles that wrote content to the current active version; cleared when that version is
    /// enqueued.
    /// </summary>
    private readonly ConcurrentSet<string> _fileHandlesThatWroteToActiveVersion = [];
    /// <summary>
    /// Sum of the file sizes of content versions that are queued but not yet persisted; each
    /// version is added at enqueue and subtracted by its PendingUpdates callback.
    /// </summary>
    private readonly ThreadSafeCounter _totalPendingBytes;
    private readonly ConcurrentQueueChannel<PendingUpdates> _persistQueue;
    private readonly IMultipartUploadCompleter _multipartUploadCompleter;
    private readonly DateTimeSupport.ITimeSource _timeSource;
    private readonly ILogger _logger;

    public bool HasQueuedUploadIntent => _intents.HasQueuedIntent;

    /// <summary>
    /// Queued bytes plus the active content size. For example, 10,000,000 queued plus an active
    /// FileSize of 4,000,000 gives 14,000,000.
    /// </summary>
    public long TotalPendingBytes => _totalPendingBytes.Get() + (long)(_activeUpdates?.ContentChange?.AssetContentUpdates.FileSize ?? 0);
    public IReadOnlyList<IFileNodeIdentity> AssociatedFileNodeIdentities => _associatedFileNodeIdentities.AsReadOnly();
    /// <summary>
    /// Queued items plus one for the active set, if there is one.
    /// </summary>
    public int TotalChangeCount => _persistQueue.Count + (HasActiveChange ? 1 : 0);
    public bool HasActiveChange => _activeUpdates != null;
    /// <summary>
    /// Keeps DisposeIfNotInUse from disposing while the consumer has not yet cleared either
    /// snapshot.
    /// </summary>
    public bool HasPersistingChange => _latestPersistingAssetContentUpdates != null || _latestPersistingLastModifiedAtUpdates != null;
    public bool IsPersistQueueDisposed => _persistQueue.IsDisposed;

    /// <summary>
    /// Hooks that, when set, are awaited before each persist attempt and after changes are cleared.
    /// </summary>
    internal CheckpointTask? BeforeTryPersistCheckpoint { get; set; }
    internal CheckpointTask? AfterClearChangesCheckpoint { get; set; }

    public FileNodeChangeQueue(
        IFileNodeIdentity initialFileNodeIdentity,
        Chunks.ChunkConfig chunkConfig,
        IPartMath partMath,
        IMultipartUploadCompleter multipartUploadCompleter,
        ITimeSource timeSource,
        IMetadataReadCache metadataReadCache,
        IWritablePartRepository writablePartRepository,
        IFlushablePartRepository flushablePartRepository,
        ILogger logger,
        TryFetchFileNode tryFetchFileNode,
        FileSystemErrorsRepository fileSystemErrorsRepository,
        IPendingOperations pendingOperations,
        IFileNodeIdentityRepository fileNodeIdentityRepo,
        IFrameApiClient frameApiClient,
        DriveConfig driveConfig,
        IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo,
        IL1Cache l1Cache,
        IUploadIntentManager uploadIntentManager,
        IResumableUploadManifestWriter resumableUploadManifestWriter,
        Action<FileNodeChangeQueue>? onDispose = null,
        AssociateFileNodeToChangeQueue? associateFileNodeToChangeQueue = null)
    {
        _driveConfig = driveConfig;
        _intents = uploadIntentManager;
        _manifestWriter = resumableUploadManifestWriter;
        _frameApiClient = frameApiClient;
        _fileNodeIdentityRepo = fileNodeIdentityRepo;
        _encryptionKeyRepo = encryptionKeyRepo;
        _l1Cache = l1Cache;
        _pendingOperations = pendingOperations;
        _metadataReadCache = metadataReadCache;
        _writablePartRepository = writablePartRepository;
        _flushablePartRepository = flushablePartRepository;
        _associatedFileNodeIdentities.Add(initialFileNodeIdentity);
        LatestFileNodeIdentity = initialFileNodeIdentity;
        InitialFileNodeIdentity = initialFileNodeIdentity;
        _chunkConfig = chunkConfig;
        _partMath = partMath;
        _multipartUploadCompleter = multipartUploadCompleter;
        _timeSource = timeSource;
        _logger = logger;
        _tryFetchFileNode = tryFetchFileNode;
        _onDispose = onDispose;
        _associateFileNodeToChangeQueue = associateFileNodeToChangeQueue;
        // UploadAssetAsync consumes each enqueued PendingUpdates.
        _persistQueue = new ConcurrentQueueChannel<PendingUpdates>(consumer: UploadAssetAsync, logger);
        _totalPendingBytes = new ThreadSafeCounter(0);
        _fileSystemErrorsRepository = fileSystemErrorsRepository;
    }

    /// <summary>
    /// The instance lock plus the flag make the body run once, even with concurrent or repeated
    /// callers. The callback runs first, then the queue, manifest writer and intents are disposed,
    /// and the owned identities are reported complete.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose()
    {
        if (!_isDisposed.TrySet())
        {
            return;
        }

        _onDispose?.Invoke(this);
        _persistQueue.Dispose();
        _manifestWriter.Dispose();
        _intents.Dispose();
        _l1Cache.RecordFileNodesComplete(_associatedFileNodeIdentities);
    }

    /// <summary>
    /// Tells the resume-manifest writer to flush any pending work and stop. Used by
    /// pending-op replay after it has drained open handles, so auto-persist-queued
    /// changes have manifests on disk before the replay deletes the file.
    /// </summary>
    public Task StopResumeManifestWriterAsync()
    {
        return _manifestWriter.StopAndWaitAsync();
    }

    /// <summary>
    /// Shares the instance lock with Dispose and TryRecordFileHandleOpened, so a handle can't be
    /// recorded between this check and the dispose. It is called after each close and after each
    /// persist.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void DisposeIfNotInUse()
    {
        if (!HasPersistingChange && _allFileHandleIds.Count == 0)
        {
            Dispose();
        }
    }

    /// <summary>
    /// Prefers active content over the latest enqueued content; returns false when neither exists.
    /// </summary>
    public bool TryGetAssetContentUpdates([NotNullWhen(true)] out AssetContentUpdates? updates)
    {
        updates = _activeUpdates?.ContentChange?.AssetContentUpdates ?? _latestPersistingAssetContentUpdates;
        return updates != null;
    }

    /// <summary>
    /// Same precedence as TryGetAssetContentUpdates: the active time first, then the latest
    /// enqueued one.
    /// </summary>
    public bool TryGetLastModifiedAt([NotNullWhen(true)] out DateTimeOffset? lastModifiedAt)
    {
        lastModifiedAt = _activeUpdates?.LastModifiedAtUpdates.LastModifiedAt
            ?? _latestPersistingLastModifiedAtUpdates?.LastModifiedAt;
        return lastModifiedAt != null;
    }

    /// <summary>
    /// Replaces any active updates with an empty new file: zero size, empty manifest and a
    /// last-modified time of now. The caller's create op is recorded in ResumeCreateInfo, and the
    /// handle is marked both open and active.
    /// </summary>
    public async Task<(AssetContentUpdates, DateTimeOffset)> InitializeForNewFileAsync(string fileHandleId, UploadingFile uploadingFileIdentity, IFileNodeIdentity parentFileNodeIdentity,
        string fileName, string pathWhenOpened, string createOpId, DateTimeOffset createTimestamp)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        using var _ = await _writeSemaphore.AcquireSlotAsync();

        var now = _timeSource.Now();

        var updates = new AssetContentUpdates
        {
            FileNodeIdentity = uploadingFileIdentity,
            FileSize = 0,
            ChunkManifest = WritableChunkManifest.Empty(),
        };

        var lastModifiedAtUpdates = new LastModifiedAtUpdates
        {
            LastModifiedAt = now,
            FileNodeIdentity = uploadingFileIdentity
        };

        _activeUpdates = new ActiveUpdates
        {
            PathWhenOpened = pathWhenOpened,
            LastModifiedAtUpdates = lastModifiedAtUpdates,
            ContentChange = new ContentChange
            {
                AssetContentUpdates = updates,
                ResumeCreateInfo = new ResumeCreateInfo
                {
                    ParentFileNodeIdentity = parentFileNodeIdentity,
                    FileName = fileName,
                    CreateOpId = createOpId,
                    CreateTimestamp = createTimestamp,
                }
            }
        };

        LatestFileNodeIdentity = uploadingFileIdentity;
        _allFileHandleIds.Add(fileHandleId);
        _activeFileHandleIds.Add(fileHandleId);

        // Records an upload intent keyed by the uploading file node ID. PersistAssetContentsAsync
        // or CleanupAfterPersistAsync deletes it later.
        _intents.TryEnqueueIntent(uploadingFileIdentity.FileNodeId, pathWhenOpened);
        return (updates, now);
    }

    /// <summary>
    /// The handle must already be recorded; the check runs before the semaphore is taken. With
    /// nothing active, this starts a metadata-only active set. Otherwise it swaps only the
    /// last-modified part and keeps any content change.
    /// </summary>
    public async Task UpdateLastModifiedAtAsync(string fileHandleId, DateTimeOffset lastModified, string pathWhenOpened)
    {
        if (!_allFileHandleIds.Contains(fileHandleId))
        {
            throw new ArgumentException($"Must call {nameof(TryRecordFileHandleOpened)} open before calling {nameof(UpdateLastModifiedAtAsync)}");
        }

        using var _ = await _writeSemaphore.AcquireSlotAsync();

        var updates = new LastModifiedAtUpdates
        {
            LastModifiedAt = lastModified,
            FileNodeIdentity = LatestFileNodeIdentity
        };

        if (_activeUpdates == null)
        {
            _activeUpdates = new ActiveUpdates
            {
                PathWhenOpened = pathWhenOpened,
                LastModifiedAtUpdates = updates,
                ContentChange = null,
            };
        }
        else
        {
            _activeUpdates = _activeUpdates with
            {
                LastModifiedAtUpdates = updates,
            };
        }
        // Marking the handle active holds these updates back from the queue until this handle
        // closes.
        _activeFileHandleIds.TryAdd(fileHandleId);
    }

    private ChunkKey ChunkKey(int i) => new(LatestFileNodeIdentity, (UInt64)i, null);

    /// <summary>
    /// The first content change since the last enqueue mints a new uploading identity and queues a
    /// pending create for it. Later writes on the same active version only update its size and
    /// manifest. Returns the resulting content and the timestamp applied.
    /// </summary>
    public async Task<(AssetContentUpdates, DateTimeOffset)> UpdateAssetContentsAsync(
        string fileHandleId, IFileNodeIdentity parentFileNodeIdentity, string fileName, FileNodeUpdatesRequest updates, string pathWhenOpened)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        if (IsFailed)
        {
            throw new Exception();
        }
        using var _ = await _writeSemaphore.AcquireSlotAsync();

        var lastModified = _timeSource.Now();

        if (!_allFileHandleIds.Contains(fileHandleId))
        {
            throw new ArgumentException($"Must call {nameof(TryRecordFileHandleOpened)} open before calling {nameof(UpdateAssetContentsAsync)}");
        }

        // Used to truncate a manifest when the new size needs fewer chunks than before.
        var chunkCountRequired = ChunkMath.ChunksNeededToStore(_chunkConfig, updates.FileSize);

        // Also taken when the active set holds only a last-modified change; that set is replaced
        // wholesale.
        if (_activeUpdates?.ContentChange == null)
        {
            // The current node supplies the existing size, which is needed to build a fallback
            // manifest and the zero-byte flag.
            var fileNode = await _tryFetchFileNode(LatestFileNodeIdentity, CancellationToken.None);
            if (fileNode == null)
            {
                throw new Exception($"Can't update a file node {LatestFileNodeIdentity} because it could not be fetched");
            }

            // Precedence: the caller's manifest is used as given; otherwise the most recently
            // enqueued version's manifest; otherwise one key per existing chunk.
            var chunkManifest = updates.ChunkManifest;
            if (updates.ChunkManifest == null)
            {
                chunkManifest = _latestPersistingAssetContentUpdates?.ChunkManifest;
                if (chunkManifest == null)
                {
                    // We don't have a manifest for this file node ID yet, construct one
                    var currentChunkCount = ChunkMath.ChunksNeededToStore(_chunkConfig, fileNode.FileSize);
                    // Keys point at the current identity's chunks, so data not rewritten is still
                    // read from the existing version.
                    chunkManifest = WritableChunkManifest.Initialize([..Enumerable.Range(0, currentChunkCount).Select(i => new ChunkKey(LatestFileNodeIdentity, (ulong)i))]);
                }

                // If chunks were removed, truncate the manifest
                chunkManifest = chunkManifest.Truncate(chunkCountRequired);
            }

            // Each content version gets its own identity, intent and encryption key before its
            // create op is queued.
            var newIdentity = _fileNodeIdentityRepo.CreateForUploadingFile();
            _intents.TryEnqueueIntent(newIdentity.FileNodeId, pathWhenOpened);
            _encryptionKeyRepo.GenerateEncryptionKeyForIdentity(newIdentity);

            // Kept in ResumeCreateInfo alongside the create op's ID and timestamp, so a resume
            // manifest can describe the same create.
            bool originalFsIdIsZeroBytes = fileNode.FileSize == 0;
            var originalFileNodeIdentity = LatestFileNodeIdentity;

            var createOp = _pendingOperations.EnqueueCreateFile(
                pathWhenOpened, newIdentity, parentFileNodeIdentity, fileName, originalFileNodeIdentity,
                originalFsIdIsZeroBytes, replayOptions: null);

            // Dispose reports this identity, and the external mapping sends lookups for it to this
            // queue.
            _associatedFileNodeIdentities.Add(newIdentity);
            _associateFileNodeToChangeQueue?.Invoke(newIdentity, this);

            LatestFileNodeIdentity = newIdentity;
            _activeUpdates = new ActiveUpdates
            {
                PathWhenOpened = pathWhenOpened,
                LastModifiedAtUpdates = new LastModifiedAtUpdates
                {
                    FileNodeIdentity = newIdentity,
                    LastModifiedAt = lastModified,
                },
                ContentChange = new ContentChange
                {
                    AssetContentUpdates = new AssetContentUpdates
                    {
                        FileNodeIdentity = newIdentity,
                        FileSize = updates.FileSize,
                        ChunkManifest = chunkManifest,
                    },
                    ResumeCreateInfo = new ResumeCreateInfo
                    {
                        ParentFileNodeIdentity = parentFileNodeIdentity,
                        FileName = fileName,
                        OriginalFileNodeIdentity = originalFileNodeIdentity,
                        OriginalAssetIdIsZeroBytes = originalFsIdIsZeroBytes,
                        CreateOpId = createOp.Id,
                        CreateTimestamp = createOp.Timestamp,
                    }
                }
            };
        }
        else
        {
            // We can't rely on the file node metadata having been updated, since it's updated asynchronously
            var currentContents = _activeUpdates.ContentChange.AssetContentUpdates;
            // Identity stays the same, so repeated writes while handles stay open build up a
            // single version.
            var currentManifest = updates.ChunkManifest ?? currentContents.ChunkManifest.Truncate(chunkCountRequired);
            _activeUpdates = _activeUpdates with
            {
                LastModifiedAtUpdates = _activeUpdates.LastModifiedAtUpdates with
                {
                    LastModifiedAt = lastModified,
                },
                ContentChange = _activeUpdates.ContentChange with
                {
                    AssetContentUpdates = currentContents with
                    {
                        FileSize = updates.FileSize,
                        ChunkManifest = currentManifest,
                    }
                }
            };
        }
        _activeFileHandleIds.TryAdd(fileHandleId);
        _fileHandlesThatWroteToActiveVersion.Add(fileHandleId);
        return (_activeUpdates.ContentChange.AssetContentUpdates, lastModified);
    }

    /// <summary>
    /// True only for handles that wrote content since the active version was last enqueued.
    /// </summary>
    public bool HasFileHandleWrittenToActiveVersion(string fileHandleId)
    {
        return _fileHandlesThatWroteToActiveVersion.Contains(fileHandleId);
    }

    /// <summary>
    /// Returning false after disposal means the caller can't attach a handle to a queue that is
    /// shutting down.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryRecordFileHandleOpened(string fileHandleId)
    {
        if (_isDisposed.Value)
        {
            return false;
        }
        _allFileHandleIds.TryAdd(fileHandleId);
        return true;
    }

    /// <summary>
    /// Removes the handle and throws if it was never recorded. In the failed state it clears
    /// everything. Otherwise, when this was the last active handle and changes are pending, the
    /// active set is handed to the persist queue. The finally block may then dispose this object.
    /// </summary>
    public async Task RecordFileHandleClosedAsync(string fileHandleId)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        using var _ = await _writeSemaphore.AcquireSlotAsync();
        try
        {
            if (!_allFileHandleIds.Remove(fileHandleId))
            {
                throw new ArgumentException($"Must call {nameof(TryRecordFileHandleOpened)} open before calling {nameof(RecordFileHandleClosedAsync)}");
            }
            _activeFileHandleIds.Remove(fileHandleId);

            if (IsFailed)
            {
                await ClearChangesAsync();
                return;
            }

            if (_activeFileHandleIds.Count > 0 || _activeUpdates == null)
            {
                return;
            }
            // The next write starts a new version, so writer tracking restarts.
            _fileHandlesThatWroteToActiveVersion.Clear();

            EnqueueResumeManifest(_activeUpdates);
            PendingUpdates pendingUpdates;
            if (_activeUpdates.ContentChange is { } contentChange)
            {
                // Captured in a local so the callback refers to this version after the active set
                // is replaced.
                var assetUpdatesCopy = contentChange.AssetContentUpdates;
                _totalPendingBytes.Add((long)assetUpdatesCopy.FileSize);
                // Runs when the pending item is disposed at the end of UploadAssetAsync. A
                // 5,000-byte version adds 5,000 here and subtracts it there.
                pendingUpdates = new PendingUpdates(_activeUpdates, () =>
                {
                    CleanupParts(assetUpdatesCopy);
                    _totalPendingBytes.Subtract((long)assetUpdatesCopy.FileSize);
                });
            }
            else
            {
                pendingUpdates = new PendingUpdates(_activeUpdates, () => { });
            }
            _persistQueue.Enqueue(pendingUpdates);
            // Set while the semaphore is held; the consumer's cleanup needs the same semaphore, so
            // it can't clear these before they are set. A metadata-only close leaves the earlier
            // content snapshot in place.
            _latestPersistingLastModifiedAtUpdates = _activeUpdates.LastModifiedAtUpdates;
            if (_activeUpdates.ContentChange != null)
            {
                _latestPersistingAssetContentUpdates = _activeUpdates.ContentChange.AssetContentUpdates;
            }
            _activeUpdates = null;
        }
        finally
        {
            // Runs even when the close throws.
            DisposeIfNotInUse();
        }
    }

    /// <summary>
    /// Records the error with the path and the current time. It then sets the failed flag, so later
    /// content writes throw and closing handles clear changes, and drops all pending work.
    /// </summary>
    public async Task SetFailedAsync(FileSystemErrorType errorType, string path)
    {
        using var _ = await _writeSemaphore.AcquireSlotAsync();
        _fileSystemErrorsRepository.Add(new FileSystemError
        {
            Type = errorType,
            Path = path,
            Date = _timeSource.Now()
        });
        IsFailed = true;
        await ClearChangesAsync();
    }

    /// <summary>
    /// Content is persisted only after the last-modified time succeeds. The finally block clears
    /// the matching snapshots and may dispose. Leaving the using block then fires the pending
    /// item's byte and part cleanup.
    /// </summary>
    private async Task UploadAssetAsync(PendingUpdates pending, CancellationToken token)
    {
        using (pending)
        {
            try
            {
                if (BeforeTryPersistCheckpoint != null)
                {
                    await BeforeTryPersistCheckpoint.CheckInAsync();
                }

                if (await TryPersistLastModifiedAt(pending, token))
                {
                    await PersistAssetContentsAsync(pending, token);
                }
            }
            finally
            {
                await CleanupAfterPersistAsync(pending.Updates);
                DisposeIfNotInUse();
            }
        }
    }

    /// <summary>
    /// Waits until the identity has an asset ID, sets the time on that asset and feeds the returned
    /// asset into the read cache. Any exception is logged, marks the queue failed and returns
    /// false.
    /// </summary>
    private async Task<bool> TryPersistLastModifiedAt(PendingUpdates pending, CancellationToken token)
    {
        try
        {
            var assetId = await pending.Updates.LastModifiedAtUpdates.FileNodeIdentity.WaitForAssetId(token);
            var frameAsset = await _frameApiClient.SetLastModifiedAtAsync(new SetLastModifiedAtRequest
            {
                AssetAddress = new AssetAddress()
                {
                    AssetId = assetId,
                    AccountId = _driveConfig.AccountId,
                    ProjectId = _driveConfig.ProjectId,
                },
                LastModifiedAt = pending.Updates.LastModifiedAtUpdates.LastModifiedAt
            });
            _metadataReadCache.UpdateFromLocal(frameAsset);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist last modified at for {Path}, {Id}", pending.Updates.PathWhenOpened,
                pending.Updates.LastModifiedAtUpdates.FileNodeIdentity);
            await SetFailedAsync(FileSystemErrorType.UploadError, pending.Updates.PathWhenOpened);
            return false;
        }
    }

    /// <summary>
    /// Enqueue a resume manifest for any persist op that writes an asset. Covers the three
    /// shapes: optimistic create alone (manifest only — fills+persists without resume),
    /// optimistic create + content (manifest + resume op), and content-only to a hydrated
    /// file node (resume op only). The write happens off the FS write path.
    /// </summary>
    private void EnqueueResumeManifest(ActiveUpdates updates)
    {
        var contentChange = updates.ContentChange;
        // Metadata-only changes write no manifest.
        if (contentChange == null) return;

        var resume = contentChange.ResumeCreateInfo;
        _manifestWriter.Enqueue(new ResumeManifestSpec
        {
            ContentUpdates = contentChange.AssetContentUpdates,
            PathWhenOpened = updates.PathWhenOpened,
            LastModified = updates.LastModifiedAtUpdates.LastModifiedAt,
            ParentFileNodeIdentity = resume.ParentFileNodeIdentity,
            FileName = resume.FileName,
            CreateOpId = resume.CreateOpId,
            CreateTimestamp = resume.CreateTimestamp,
            OriginalFileNodeIdentity = resume.OriginalFileNodeIdentity,
            OriginalAssetIdIsZeroBytes = resume.OriginalAssetIdIsZeroBytes,
        });
    }

    /// <summary>
    /// Does nothing for metadata-only changes. Otherwise it waits for upload details, starts the
    /// completer, waits for the chunks to reach disk, deletes the intent, then awaits the result. A
    /// null result marks the queue failed.
    /// </summary>
    private async Task PersistAssetContentsAsync(PendingUpdates pending, CancellationToken token)
    {
        var contentUpdates = pending.Updates.ContentChange;
        if (contentUpdates == null)
        {
            return;
        }

        var assetContentUpdates = contentUpdates.AssetContentUpdates;
        var uploadDetails = await assetContentUpdates.FileNodeIdentity.WaitForAssetUploadDetails(token);

        // Kick off the upload iterator on a separate task so its internal producer task
        // (GetNextUploadPartRequest) keeps draining chunks off disk while we wait for
        // all local chunk serves to complete. Without this, the producer's bounded
        // Channel would fill and the iterator deadlock against the subsequent gate.
        var completeTask = _multipartUploadCompleter.CompleteMultipartUploadAsync(
            uploadDetails, assetContentUpdates.ChunkManifest, assetContentUpdates.FileSize,
            assetContentUpdates.FileNodeIdentity, pending.Updates.LastModifiedAtUpdates.LastModifiedAt);

        // Backpressure: don't set chunks on frameApi until they're on local disk.
        // Creating the multipart upload + starting the iterator above overlaps the
        // frame-api round trips with the local-serve wait.
        await _l1Cache.WaitUntilAllChunksOnDiskAsync(
            assetContentUpdates.ChunkManifest.ChunkKeys, token);

        // Deleted once every chunk is on local disk, before the upload result is known.
        await _intents.DeleteIntentAsync(assetContentUpdates.FileNodeIdentity.FileNodeId, token);

        var result = await completeTask;
        // The manifest is deleted whether or not the upload returned an asset.
        _manifestWriter.DeleteManifest(assetContentUpdates.FileNodeIdentity.FileNodeId);

        if (result != null)
        {
            _metadataReadCache.UpdateFromLocal(result);
        }
        else
        {
            _logger.LogError("Failed to persist asset contents at for {Path}, {Id}", pending.Updates.PathWhenOpened,
                assetContentUpdates.FileNodeIdentity);
            await SetFailedAsync(FileSystemErrorType.UploadError, pending.Updates.PathWhenOpened);
        }
    }
    private async Task CleanupAfterPersistAsync(ActiveUpdates updates)
    {
        using var _ = await _writeSemaphore.AcquireSlotAsync();
        // Compare-and-swap clears a snapshot only if it still references this item's object. If
        // version A finishes after B was enqueued, the snapshot is B and stays.
        Interlocked.CompareExchange(ref _latestPersistingLastModifiedAtUpdates, null, updates.LastModifiedAtUpdates);
        Interlocked.CompareExchange(ref _latestPersistingAssetContentUpdates, null, updates.ContentChange?.AssetContentUpdates);
        // Shutdown cleanup will delete the intent file, we don't want to race deleting the intent and leaving the file
        if (updates.ContentChange is { } contentChange)
        {
            // Waits for the semaphore slot so this can't interleave with writes or closes.
            await _intents.DeleteIntentUnlessShuttingDownAsync(contentChange.AssetContentUpdates.FileNodeIdentity.FileNodeId, CancellationToken.None);
        }
    }
    /// <summary>
    /// No-op on null. Otherwise it asks the flushable repository to clean up a failed part, then
    /// removes the writable part for that identity.
    /// </summary>
    private void CleanupParts(AssetContentUpdates? updates)
    {
        if (updates == null)
        {
            return;
        }

        _flushablePartRepository.TryCleanupPartIfFailed(updates.FileNodeIdentity);
        _writablePartRepository.TryRemove(updates.FileNodeIdentity);
    }

    /// <summary>
    /// Both callers hold the write semaphore. Only the active version's parts are cleaned here.
    /// Dropping the snapshots makes HasPersistingChange false, so the object can dispose once all
    /// handles close.
    /// </summary>
    private async Task ClearChangesAsync()
    {
        CleanupParts(_activeUpdates?.ContentChange?.AssetContentUpdates);
        _activeUpdates = null;
        _latestPersistingAssetContentUpdates = null;
        _latestPersistingLastModifiedAtUpdates = null;
        _persistQueue.Dispose();
        _manifestWriter.Dispose();
        await _intents.DrainAndCloseAllAsync();

        if (AfterClearChangesCheckpoint != null)
        {
            await AfterClearChangesCheckpoint.CheckInAsync();
        }
    }
}
