/*
 * Implements a disk-backed chunk cache with two areas: read-cache files, and flush-cache files
 * that hold chunks still being uploaded, named per client id. Reads take a per-key read lock and
 * writes take a per-key write lock; writes go to a temp file and are then renamed into place.
 * Flushing chunks are queued on a channel, and a background consumer writes each one once the
 * flush cache has room. When both the disk write and the remote part upload have been recorded,
 * the file is renamed into the read cache. Heartbeat files and a reservation check tell the shared
 * cleaner which files it must keep.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Concurrency;
using Concurrency.ReferenceCounting;
using DateTimeSupport;
using DiskSupport;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.ResumableUploads;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.Chunks.DiskCache;

public class L1Cache : IDisposable, IL1Cache
{
    /// <summary>
    /// Temp files get this extension and are never reported as reserved to the cleaner.
    /// </summary>
    public const string TempFileExtension = ".suitefscftmp";
    /// <summary>
    /// Flush-cache file extensions start with this prefix and end with the owning client id, which
    /// IsCacheFileReservedForFlushCache cuts off to check ownership.
    /// </summary>
    public const string FlushCacheFileExtensionPrefix = ".suitefscfwriting";
    public const string PersistentFileExtension = ".suitefscf";
    public const string HeartbeatFileExtension = ".suiteheartbeat";
    private readonly IDiskOperations _diskOperations;
    private readonly IDriveRepository _driveRepository;
    private readonly IResumableUploadClientIds _resumableClientIds;
    /// <summary>
    /// One read/write gate per chunk key, created on first use. Readers, writers and the cleaner
    /// all serialize on it through a reservation that must be disposed.
    /// </summary>
    private readonly ConcurrentReferenceCounterDictionary<ChunkKey, ReadWriteGate> _chunkKeyGates = new(() => new ReadWriteGate());
    private readonly IL1CacheConfigProvider _cacheConfigProvider;
    private readonly IL1CacheUtilization _l1CacheUtilization;
    private readonly IL1CacheCleaner _l1CacheCleaner;
    private readonly IL1CacheFailureHandler _l1CacheFailureHandler;
    private readonly IChunkOnDiskTracker _chunkTracker;
    private readonly ILogger<L1Cache> _logger;
    private readonly ITimeSource _timeSource;
    private readonly TimeSpan _flushCacheWaitForHeartbeatFileInterval;
    private bool _disposed;
    /// <summary>
    /// In-memory chunks whose disk write has not finished. FillOrAddAsync copies from these instead
    /// of hitting disk, and ContainsChunkKeyOnDisk treats them as not yet on disk.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, InMemoryChunk> _chunksBeingPersisted = new();
    /// <summary>
    /// Chunk keys registered in the flush cache, mapped to their byte length. The length is stored
    /// so that removal subtracts exactly what was added to utilization.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, int> _flushCacheEntries = new();
    /// <summary>
    /// At most one offload state per key. It tracks whether the disk offload and the remote upload
    /// have finished, so that the later of the two triggers finalization.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, FlushCacheOffloadState> _flushCacheOffloadStates = new();
    private readonly SemaphoreSlim _flushCacheEntryRequestSemaphore;
    private readonly BackoffDelayFn _processOffloadRequestBackoffDelayFunc;
    private readonly OnDiskChunkContentFactoryFunc _onDiskChunkContentFactory;
    private CancellationTokenSource _addFlushCacheEntryConsumerTokenSource = new();
    private Channel<OffloadRequest> _addFlushCacheEntryRequestQueue = Channel.CreateUnbounded<OffloadRequest>();
    /// <summary>
    /// Each OnDiskChunk is given this source's current token. Rotating the source cancels the token
    /// held by every entry created before the cache location changed.
    /// </summary>
    private CancellationTokenSource _flushCacheEntryIsValidTokenSource = new();
    private readonly FileCreationSupport _fileCreationSupport;
    /// <summary>
    /// Holds the marker object of the latest usage computation, or null when none is running.
    /// </summary>
    private object? _computeCurrentUsageToken;

    /// <summary>
    /// Number of chunks still being written in the background.
    /// </summary>
    public int PendingWrites => _chunksBeingPersisted.Count;
    public int QueuedFlushCacheEntryRequests => _addFlushCacheEntryRequestQueue.Reader.Count;
    /// <summary>
    /// Current count of the flush-cache request semaphore, which starts at
    /// maxFlushCacheConcurrentRequests or 12.
    /// </summary>
    public int FlushCacheEntrySlotsAvailable => _flushCacheEntryRequestSemaphore.CurrentCount;
    public int FlushCacheEntryCount => _flushCacheEntries.Count;
    private CancellationToken FlushCacheEntryIsValidToken => _flushCacheEntryIsValidTokenSource.Token;
    public string ClientId { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Stays true until the most recently started usage computation finishes.
    /// </summary>
    public bool IsComputingUtilization => _computeCurrentUsageToken != null;

    public delegate TimeSpan BackoffDelayFn(int requestCount);

    public L1Cache(
        IL1CacheConfigProvider cacheConfigProvider,
        IL1CacheUtilization l1CacheUtilization,
        IL1CacheCleaner l1CacheCleaner,
        IL1CacheFailureHandler l1CacheFailureHandler,
        IChunkOnDiskTracker chunkTracker,
        ILogger<L1Cache> logger,
        ITimeSource timeSource,
        IDiskOperations diskOperations,
        IDriveRepository driveRepository,
        IResumableUploadClientIds resumableClientIds,
        TimeSpan? flushCacheWaitForHeartbeatFileInterval = null,
        int? maxFlushCacheConcurrentRequests = null,
        OnDiskChunkContentFactoryFunc? onDiskContentFactory = null,
        BackoffDelayFn? processWriteRequestBackoffDelayFunc = null)
    {
        // Optional arguments fall back to defaults: a one-second heartbeat poll, 12 semaphore
        // slots, the cubic backoff, and the standard OnDiskChunk factory.
        _cacheConfigProvider = cacheConfigProvider;
        _logger = logger;
        _timeSource = timeSource;
        _flushCacheWaitForHeartbeatFileInterval = flushCacheWaitForHeartbeatFileInterval ?? TimeSpan.FromSeconds(1);
        _l1CacheUtilization = l1CacheUtilization;
        _l1CacheCleaner = l1CacheCleaner;
        _l1CacheFailureHandler = l1CacheFailureHandler;
        _chunkTracker = chunkTracker;
        _diskOperations = diskOperations;
        _driveRepository = driveRepository;
        _resumableClientIds = resumableClientIds;
        _fileCreationSupport = new FileCreationSupport(_diskOperations);
        _flushCacheEntryRequestSemaphore = new SemaphoreSlim(maxFlushCacheConcurrentRequests ?? 12);
        _processOffloadRequestBackoffDelayFunc = processWriteRequestBackoffDelayFunc ?? ProcessWriteRequestBackoffDelayTiming;
        _onDiskChunkContentFactory = onDiskContentFactory ?? OnDiskContentFactory;

        // On a cache location change, entries tied to the old location are invalidated first
        // through the token, and then usage is recomputed for the new location.
        _cacheConfigProvider.SetNewLocationActiveCallback(() =>
        {
            RotateFlushCacheValidTokenSource();
            RunComputeCurrentUsage();
        });

        RunComputeCurrentUsage();

        // The offload consumer runs for the life of the instance and stops when Dispose cancels
        // this token source.
        _ = Task.Run(() => OffloadRequestQueueConsumer(_addFlushCacheEntryConsumerTokenSource.Token));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Dispose runs only once. Completing the channel writer makes later
        // TryEnqueueFlushingChunkOffload calls fail their TryWrite and roll back.
        _chunkTracker.Dispose();

        _cacheConfigProvider.RemoveNewLocationActiveCallback();
        _chunkKeyGates.Dispose();

        _addFlushCacheEntryRequestQueue.Writer.TryComplete();
        _addFlushCacheEntryConsumerTokenSource.Cancel();
        _addFlushCacheEntryConsumerTokenSource.Dispose();
        // Deleting the heartbeat makes HasActiveHeartbeat false for this client at once, so this
        // client's flush files stop counting as reserved unless the resumable client ids still
        // list it.
        var heartbeatFile = GetClientHeartbeatFileLocation();
        try
        {
            File.Delete(heartbeatFile);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to delete write cache heartbeat file");
        }
    }

    /// <summary>
    /// Each run publishes its own marker object before starting. The CompareExchange in finally
    /// clears the field only if it still holds that marker, so an older run finishing cannot clear
    /// the flag of a newer run still in progress.
    /// </summary>
    private void RunComputeCurrentUsage()
    {
        var computeUsageToken = new object();
        Interlocked.Exchange(ref _computeCurrentUsageToken, computeUsageToken);
        Task.Run(() =>
        {
            try
            {
                _l1CacheCleaner.ComputeCurrentUsage();
            }
            finally
            {
                Interlocked.CompareExchange(ref _computeCurrentUsageToken, null, computeUsageToken);
            }
        });
    }

    /// <summary>
    /// Synchronized so two location callbacks cannot race on swapping and disposing the same
    /// source. The new source is published before the old one is cancelled, so anything reacting to
    /// the cancellation already sees the new token.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void RotateFlushCacheValidTokenSource()
    {
        var oldTokenSource = _flushCacheEntryIsValidTokenSource;
        _flushCacheEntryIsValidTokenSource = new CancellationTokenSource();
        oldTokenSource.Cancel();
        oldTokenSource.Dispose();
    }

    /// <summary>
    /// Builds an OnDiskChunk that reads its bytes back through this cache's
    /// TryReadFromCacheToStreamConsumerAsync under the cache's own client id.
    /// </summary>
    private static OnDiskChunk OnDiskContentFactory(
        EncryptableChunkKey chunkKey,
        IL1Cache diskCache,
        int length,
        CancellationToken flushCacheEntryIsValidToken,
        ILogger logger)
    {
        return new OnDiskChunk(
            chunkKey,
            diskCache.ClientId,
            diskCache.TryReadFromCacheToStreamConsumerAsync,
            length,
            flushCacheEntryIsValidToken,
            logger);
    }

    /// <summary>
    /// Sources are tried in order of cost. First a copy still held in memory by a pending write,
    /// then the disk cache if an encryption key exists, and last the external source. Content
    /// fetched externally is then written to the read cache in the background.
    /// </summary>
    public async Task FillOrAddAsync(ChunkKey chunkKey, InMemoryChunk chunk, Func<ChunkKey, byte[]?> tryGetEncryptionKey, Func<InMemoryChunk, Task> fillContentsFromExternalSource)
    {
        // TryGetReference can fail when the pending chunk has already been released, and in that
        // case the method falls through to disk.
        if (_chunksBeingPersisted.TryGetValue(chunkKey, out var existingInMemoryChunk) && existingInMemoryChunk.TryGetReference(out var ramRef))
        {
            using (ramRef)
            {
                chunk.PopulateFromSource(ramRef, null);
            }

            return;
        }

        var encryptionKey = tryGetEncryptionKey(chunkKey);
        if (encryptionKey != null && await TryFillFromCacheAsync(chunkKey.AsEncryptable(encryptionKey), chunk))
        {
            return;
        }

        await fillContentsFromExternalSource(chunk);

        // The key is looked up again after the external fill, because it may only have become
        // available during it. Without a key the content is not cached at all.
        encryptionKey = tryGetEncryptionKey(chunkKey);
        if (encryptionKey == null)
        {
            _logger.LogWarning("Tried to write to cache entry but missing encryption key. chunkKey: {}", chunkKey);
            return;
        }

        TryAddEntry(chunkKey.AsEncryptable(encryptionKey), chunk.GetReference);
    }

    /// <summary>
    /// The encrypted file's whole stream length is passed as the chunk length, so the stream must
    /// hold exactly one chunk.
    /// </summary>
    internal async Task<bool> TryFillFromCacheAsync(EncryptableChunkKey chunkKey, InMemoryChunk chunk)
    {
        return await TryReadFromCacheToStreamConsumerAsync(chunkKey, encryptedStream =>
            chunk.PopulateFromEncryptedStreamAsync(encryptedStream, (int)encryptedStream.Length, chunkKey.EncryptionKey, null));
    }

    public Task<bool> TryReadFromCacheToStreamConsumerAsync(
        EncryptableChunkKey encryptableChunkKey,
        Func<Stream, Task> streamConsumer,
        string? clientId = null)
    {
        return TryReadFromCacheToStreamConsumerAsync(encryptableChunkKey, streamConsumer, null, clientId ?? ClientId);
    }

    /// <summary>
    /// A key registered in _flushCacheEntries is read from its client-specific flush file. Any
    /// other key is read from its read-cache location. Holding the shared read lock while the
    /// consumer runs keeps writers and the cleaner from replacing or deleting the file mid-read.
    /// </summary>
    internal async Task<bool> TryReadFromCacheToStreamConsumerAsync(
        EncryptableChunkKey encryptableChunkKey,
        Func<Stream, Task> streamConsumer,
        CheckpointTask? checkpointTask,
        string clientId)
    {
        var isFlushCacheEntry = _flushCacheEntries.ContainsKey(encryptableChunkKey.Key);
        string diskCachePath;
        if (isFlushCacheEntry)
        {
            diskCachePath = _cacheConfigProvider.GetFlushCacheEntryLocation(encryptableChunkKey.Key, clientId);
        }
        else
        {
            if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(encryptableChunkKey.Key, out var readCacheEntryLocation))
            {
                _logger.LogError("Failed to locate read cache entry. chunkKey: {}", encryptableChunkKey);
                return false;
            }

            diskCachePath = readCacheEntryLocation;
        }

        using var gateReservation = _chunkKeyGates.GetOrCreate(encryptableChunkKey.Key);
        using var _ = await gateReservation.Value.AcquireReadLockAsync();

        // The checkpoint is awaited after the lock is taken, so callers can observe the moment the
        // read lock is held.
        if (checkpointTask != null)
        {
            await checkpointTask.CheckInAsync();
        }

        if (!File.Exists(diskCachePath))
        {
            if (isFlushCacheEntry)
            {
                _logger.LogError("Failed to locate write cache entry. chunkKey: {}", encryptableChunkKey);
            }

            // A missing file is removed from read-cache utilization for both kinds of entry, but
            // only a missing flush entry is logged as an error.
            _l1CacheUtilization.TryRecordReadCacheRemoved(encryptableChunkKey.Key);
            return false;
        }

        try
        {
            await using var file = _diskOperations.OpenRead(diskCachePath);
            await streamConsumer(file.Stream);
            // A successful read records the entry with its on-disk length.
            _l1CacheUtilization.TryRecordReadCacheAdded(encryptableChunkKey.Key, file.Stream.Length);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to consume cache file. chunkKey: {}, isFlushCacheEntry: {}", encryptableChunkKey, isFlushCacheEntry);
            return false;
        }
    }

    /// <summary>
    /// Only keys carrying a PartId may be offloaded. A second request for a key whose offload state
    /// already exists returns false without queueing anything.
    /// </summary>
    public bool TryEnqueueFlushingChunkOffload(
        EncryptableChunkKey encryptableChunkKey,
        InMemoryChunk.GetReferenceFn getContentRef,
        Action<OnDiskChunk> onEntryAdded,
        CancellationToken token)
    {
        if (encryptableChunkKey.Key.PartId == null)
        {
            throw new Exception("PartId required when offloading flushing chunk");
        }

        var offloadState = new FlushCacheOffloadState();
        if (!_flushCacheOffloadStates.TryAdd(encryptableChunkKey.Key, offloadState))
        {
            return false;
        }

        // The key is registered with the tracker before queueing, so WaitUntilAllChunksOnDiskAsync
        // waits for it from this point on.
        var pendingToken = _chunkTracker.Register(encryptableChunkKey.Key);

        try
        {
            // The reference taken here is owned by the request and released by
            // ProcessOffloadRequest. On a failed enqueue it is disposed here, together with the
            // state and the tracker registration.
            var chunkRef = getContentRef();
            var request = new OffloadRequest()
            {
                ChunkKey = encryptableChunkKey,
                InMemoryChunk = chunkRef,
                OnEntryAdded = onEntryAdded,
                Token = token,
            };
            if (_addFlushCacheEntryRequestQueue.Writer.TryWrite(request))
            {
                return true;
            }

            _flushCacheOffloadStates.TryRemove(encryptableChunkKey.Key, out _);
            chunkRef.Dispose();
            _chunkTracker.Cancel(pendingToken);
            return false;
        }
        catch (InMemoryChunkDisposedException)
        {
            _flushCacheOffloadStates.TryRemove(encryptableChunkKey.Key, out _);
            _chunkTracker.Cancel(pendingToken);
            return false;
        }
    }

    /// <summary>
    /// Polls until this client's heartbeat file exists and was written within the last hour. The
    /// wait throws when the token is cancelled.
    /// </summary>
    private async Task WaitForActiveHeartbeatFile(CancellationToken token)
    {
        while (!HasActiveHeartbeat(ClientId))
        {
            await Task.Delay(_flushCacheWaitForHeartbeatFileInterval, token);
        }
    }

    /// <summary>
    /// Each request gets its own task, so a request blocked on a full flush cache or on backoff
    /// does not hold up the rest of the queue.
    /// </summary>
    private async Task OffloadRequestQueueConsumer(CancellationToken token)
    {
        await foreach (var request in _addFlushCacheEntryRequestQueue.Reader.ReadAllAsync(token))
        {
            async Task Inner()
            {
                // Flush files are written only after the heartbeat is active, because
                // IsCacheFileReservedForFlushCache relies on that heartbeat for other clients'
                // flush files.
                await WaitForActiveHeartbeatFile(token);
                await ProcessOffloadRequest(request, token);
            }

            _ = Task.Run(Inner, token);
        }
    }

    /// <summary>
    /// The delay grows as 10 ms times the attempt count cubed, capped at 5 s. Attempt 1 waits 10
    /// ms, attempt 3 waits 270 ms, attempt 7 waits 3.43 s, and attempt 8 (5.12 s) is capped to 5 s.
    /// </summary>
    public static TimeSpan ProcessWriteRequestBackoffDelayTiming(int requestCount)
    {
        var delay = TimeSpan.FromMilliseconds(10) * Math.Pow(requestCount, 3);
        var maxDelay = TimeSpan.FromSeconds(5);
        return delay > maxDelay ? maxDelay : delay;
    }

    /// <summary>
    /// Retries the flush-cache write until it succeeds or either token is cancelled. The using
    /// statement releases the request's chunk reference on every path.
    /// </summary>
    private async Task ProcessOffloadRequest(OffloadRequest request, CancellationToken token)
    {
        var writeAttemptCount = 0;
        using var inMemoryChunkReference = request.InMemoryChunk;

        var offloaded = false;
        try
        {
            // The indexer throws if no state exists for the key, and the finally block then rolls
            // back the tracker registration.
            var offloadState = _flushCacheOffloadStates[request.ChunkKey.Key];

            while (!request.Token.IsCancellationRequested && !token.IsCancellationRequested)
            {
                // While the flush cache is full, the loop polls every 10 ms without counting an
                // attempt.
                if (_l1CacheUtilization.IsFlushCacheFull())
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                    continue;
                }

                // The key is registered before the write so that utilization includes it and reads
                // of the key use the flush path. A failed write undoes the registration before
                // backing off.
                RecordFlushCacheChunkAdded(request);
                writeAttemptCount++;
                if (!await DoTryAddEntryAsync(request.ChunkKey, request.InMemoryChunk, true, null, null, request.Token))
                {
                    RecordFlushCacheChunkRemoved(request.ChunkKey.Key);
                    await Task.Delay(_processOffloadRequestBackoffDelayFunc(writeAttemptCount), token);
                    continue;
                }

                // Only the later of disk offload and upload completion returns true here, so
                // FinalizePartFlush runs once per offload state.
                if (offloadState.RecordOffloadedAndShouldFinalize())
                {
                    FinalizePartFlush(request.ChunkKey.Key, ClientId);
                    _flushCacheOffloadStates.TryRemove(request.ChunkKey.Key, out _);
                }

                // The entry gets the current validity token, so a later cache location change
                // cancels it.
                var entry = _onDiskChunkContentFactory(
                    request.ChunkKey,
                    this,
                    request.InMemoryChunk.Length,
                    FlushCacheEntryIsValidToken,
                    _logger);
                request.OnEntryAdded(entry);
                _chunkTracker.MarkOnDisk(request.ChunkKey.Key);
                offloaded = true;
                break;
            }
        }
        finally
        {
            // Cancellation, a thrown delay or any other exception all end here without success,
            // and the state and the tracker registration are removed so the key can be offloaded
            // again.
            if (!offloaded)
            {
                _flushCacheOffloadStates.TryRemove(request.ChunkKey.Key, out _);
                _chunkTracker.Cancel(request.ChunkKey.Key);
            }
        }
    }

    /// <summary>
    /// Marks that an part has been flushed to a remote source and can be moved out of flush cache
    /// </summary>
    public void CompletePartFlush(ChunkKey chunkKey, string? clientId)
    {
        if (chunkKey.PartId == null)
        {
            throw new Exception("PartId required when completing part flush");
        }

        clientId ??= ClientId;

        // If an offload is still in progress, only the upload flag is set and
        // ProcessOffloadRequest finalizes later. With no state registered, the part is finalized
        // immediately.
        if (_flushCacheOffloadStates.TryGetValue(chunkKey, out var state) &&
            !state.RecordUploadCompletedAndShouldFinalize())
        {
            return;
        }

        FinalizePartFlush(chunkKey, clientId);
        _flushCacheOffloadStates.TryRemove(chunkKey, out _);
    }

    /// <summary>
    /// Removes flush-cache accounting before attempting the rename, so utilization is released even
    /// when the file cannot be moved.
    /// </summary>
    private void FinalizePartFlush(ChunkKey chunkKey, string? clientId)
    {
        RecordFlushCacheChunkRemoved(chunkKey);

        // Attempt to rename file to read cache. Ignore errors and let L1Cache cleanup scanning to figure it out.
        try
        {
            var fileLocation = _cacheConfigProvider.GetFlushCacheEntryLocation(chunkKey, clientId);
            if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(chunkKey, out var readCacheFileLocation))
            {
                throw new Exception("Could not find read cache location.");
            }

            var readCacheDirectoryLocation = Path.GetDirectoryName(readCacheFileLocation);
            if (readCacheDirectoryLocation != null)
            {
                // The read-cache directory may not exist yet, so it is created before the atomic
                // rename.
                _diskOperations.CreateDirectory(readCacheDirectoryLocation);
            }

            _diskOperations.RenameAtomic(fileLocation, readCacheFileLocation);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "failed to rename flushing cache file after part flush completed. Part has flushed successfully");
        }
    }

    /// <summary>
    /// Marks that an asset has been flushed to a remote source (its entire localPartId file as been flushed).
    /// </summary>
    public void CompleteAssetFlush(ChunkKey chunkKey)
    {
        if (chunkKey.PartId == null)
        {
            throw new Exception("PartId required when completing asset flush");
        }

        // Attempt to remove the old file and rename the file without a part id to allow re-fetching from L0.
        // Ignore errors and let L1Cache cleanup scanning to figure it out.
        try
        {
            if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(chunkKey, out var oldReadCacheFile))
            {
                throw new Exception($"Could not find read cache location for old {chunkKey}.");
            }

            var chunkKeyWithoutPartId = chunkKey.WithoutPartInfo();
            if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(chunkKeyWithoutPartId, out var readCacheFile))
            {
                throw new Exception($"Could not find read cache location for new {chunkKeyWithoutPartId}.");
            }

            var readCacheDirectory = Path.GetDirectoryName(readCacheFile);
            if (readCacheDirectory != null)
            {
                _diskOperations.CreateDirectory(readCacheDirectory);
            }

            _diskOperations.RenameAtomic(oldReadCacheFile, readCacheFile);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "failed to rename read cache file with partId after asset upload completed. Asset has flushed successfully");
        }
        finally
        {
            // The key is marked on disk even if the rename failed, so waiters on it are released
            // either way.
            _chunkTracker.MarkOnDisk(chunkKey);
        }
    }

    public void RecordFileNodesComplete(IReadOnlyCollection<IFileNodeIdentity> identities)
    {
        _chunkTracker.RecordFileNodesComplete(identities);
    }

    /// <summary>
    /// TryAdd makes repeated calls for the same key count the length only once.
    /// RecordFlushCacheChunkRemoved subtracts the stored value.
    /// </summary>
    private void RecordFlushCacheChunkAdded(OffloadRequest request)
    {
        var length = request.InMemoryChunk.Length;

        if (_flushCacheEntries.TryAdd(request.ChunkKey.Key, length))
        {
            _l1CacheUtilization.TryRecordFlushCacheAdded(length);
        }
    }

    /// <summary>
    /// Re-registers an existing flush file, found by its client id, so a resumed upload counts it.
    /// Returns false when no such file exists.
    /// </summary>
    public bool TryRecordFlushCacheChunkAddedForResume(ChunkKey chunkKey, int length, string clientId)
    {
        if (!ContainsFlushCacheEntryOnDisk(chunkKey, clientId))
        {
            return false;
        }

        if (_flushCacheEntries.TryAdd(chunkKey, length))
        {
            _l1CacheUtilization.TryRecordFlushCacheAdded(length);
        }

        return true;
    }

    private void RecordFlushCacheChunkRemoved(ChunkKey chunkKey)
    {
        if (_flushCacheEntries.TryRemove(chunkKey, out var length))
        {
            _l1CacheUtilization.TryRecordFlushCacheRemoved(length);
        }
    }

    /// <summary>
    /// The reference is taken on the calling thread, so the content stays alive for the background
    /// write. The continuation runs whether the write succeeds, fails or faults, and releases the
    /// pending entry and the reference.
    /// </summary>
    private void TryAddEntry(EncryptableChunkKey encryptableChunkKey, InMemoryChunk.GetReferenceFn getContentRef, Action? onEntryAdded = null)
    {
        var content = getContentRef();
        _chunksBeingPersisted.TryAdd(encryptableChunkKey.Key, content);
        Task.Run(() =>
        {
            // Whether the key is a flush entry is decided when the task runs, not when it is
            // queued.
            var isFlushCacheEntry = _flushCacheEntries.ContainsKey(encryptableChunkKey.Key);
            return DoTryAddEntryAsync(encryptableChunkKey, content, isFlushCacheEntry);
        }).ContinueWith(addTask =>
        {
            _chunksBeingPersisted.TryRemove(encryptableChunkKey.Key, out _);
            content.Dispose();
            onEntryAdded?.Invoke();
        });
    }

    internal Task<bool> DoTryAddEntryAsync(EncryptableChunkKey encryptableChunkKey, InMemoryChunk chunk, bool isFlushCacheEntry)
    {
        return DoTryAddEntryAsync(encryptableChunkKey, chunk, isFlushCacheEntry, null, null, CancellationToken.None);
    }

    /// <summary>
    /// Writers take the exclusive gate for the key. The target location follows the same flush/read
    /// choice as reads, except that flush writes always use this instance's client id.
    /// </summary>
    internal async Task<bool> DoTryAddEntryAsync(
        EncryptableChunkKey encryptableChunkKey,
        InMemoryChunk chunk,
        bool isFlushCacheEntry,
        Action<Stream>? sourceStreamAction,
        CheckpointTask? checkpoint = null,
        CancellationToken token = default)
    {
        string diskCacheEntryLocation;
        if (isFlushCacheEntry)
        {
            diskCacheEntryLocation = _cacheConfigProvider.GetFlushCacheEntryLocation(encryptableChunkKey.Key, ClientId);
        }
        else
        {
            if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(encryptableChunkKey.Key, out var readCacheEntryLocation))
            {
                _logger.LogError("Failed to locate read cache entry. chunkKey: {}", encryptableChunkKey);
                return false;
            }

            diskCacheEntryLocation = readCacheEntryLocation;
        }

        using var gateReservation = _chunkKeyGates.GetOrCreate(encryptableChunkKey.Key);
        using var _ = await gateReservation.Value.AcquireWriteLockAsync();
        try
        {
            if (checkpoint != null)
            {
                await checkpoint.CheckInAsync();
            }

            var location = new FileInfo(diskCacheEntryLocation);
            // FileInfo.Directory is null only for a root path, which cannot hold a cache entry.
            if (location.Directory == null)
            {
                _logger.LogError("Invalid parent directory for cache entry for key {ChunkKey}", encryptableChunkKey);
                return false;
            }
            await WriteToFile(encryptableChunkKey, chunk, location, sourceStreamAction, token);
            _l1CacheUtilization.TryRecordReadCacheAdded(encryptableChunkKey.Key, chunk.Length);
            _l1CacheFailureHandler.NotifyCacheWriteSuccess();
            return true;
        }
        catch (Exception e)
        {
            // A FileCreationException is reported to the failure handler and nothing is deleted.
            // Any other failure deletes the target file and ignores errors from that delete.
            switch (e)
            {
                case FileCreationException:
                    _l1CacheFailureHandler.NotifyCacheFileCreationFailure();
                    break;
                default:
                    try
                    {
                        File.Delete(diskCacheEntryLocation);
                    }
                    catch
                    {
                    }

                    break;
            }

            _logger.LogError(e, "Failed to write blob cache entry to disk for key {ChunkKey}", encryptableChunkKey);
            return false;
        }
    }

    /// <summary>
    /// Content is written to a temp file beside the target and renamed over it atomically. Readers
    /// therefore see either the old file or the complete new one. The stream is closed before the
    /// rename.
    /// </summary>
    private async Task WriteToFile(EncryptableChunkKey encryptableChunkKey, InMemoryChunk content, FileInfo location, Action<Stream>? sourceStreamAction,
        CancellationToken token = default)
    {
        var tempWriteLocation = Path.ChangeExtension(location.FullName, TempFileExtension);
        try
        {
            await using (var tempFile = _fileCreationSupport.CreateFileAndDirectory(tempWriteLocation))
            {
                await content.WriteToStreamWithEncryptionSupportAsync(encryptableChunkKey.EncryptionKey, tempFile.Stream, sourceStreamAction, token);
            }

            _diskOperations.RenameAtomic(tempWriteLocation, location.FullName);
        }
        finally
        {
            // After a successful rename the temp file no longer exists, and File.Delete does
            // nothing for a missing file. This cleanup matters only when the write or the rename
            // failed.
            CleanupTempFile(tempWriteLocation);
        }
    }

    private void CleanupTempFile(string tempFileLocation)
    {
        try
        {
            File.Delete(tempFileLocation);
        }
        catch (DirectoryNotFoundException)
        {
            // directory may have been removed
        }
        catch (Exception e)
        {
            _logger.LogError(
                e,
                "Failed to remove temporary write file from disk cache. path: {tempFileLocation}",
                tempFileLocation);
        }
    }

    /// <summary>
    /// Pending writes and registered flush entries count without touching disk. Otherwise only keys
    /// with an asset id are looked up in the read cache, and a found file is recorded in
    /// utilization with its length.
    /// </summary>
    public bool ContainsChunkKey(ChunkKey chunkKey)
    {
        if (_chunksBeingPersisted.ContainsKey(chunkKey) || _flushCacheEntries.ContainsKey(chunkKey))
        {
            return true;
        }

        if (!chunkKey.FileNodeIdentity.TryGetAssetId(out _))
        {
            return false;
        }

        if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(chunkKey, out var readCacheEntryLocation))
        {
            return false;
        }

        var file = new FileInfo(readCacheEntryLocation);
        var result = file.Exists;
        if (result)
        {
            _l1CacheUtilization.TryRecordReadCacheAdded(chunkKey, file.Length);
        }

        return result;
    }

    public bool ContainsReadCacheChunkKeyOnDisk(ChunkKey chunkKey)
    {
        if (!_cacheConfigProvider.TryGetReadCacheEntryLocation(chunkKey, out var readCacheEntryLocation))
        {
            return false;
        }

        return File.Exists(readCacheEntryLocation);
    }

    internal bool ContainsFlushCacheChunkKeyOnDisk(ChunkKey chunkKey)
    {
        return ContainsFlushCacheEntryOnDisk(chunkKey, ClientId);
    }

    public bool ContainsFlushCacheEntryOnDisk(ChunkKey chunkKey, string clientId)
    {
        if (chunkKey.PartId == null)
        {
            return false;
        }

        return File.Exists(_cacheConfigProvider.GetFlushCacheEntryLocation(chunkKey, clientId));
    }

    public void AddChunkContentBeingPersisted(ChunkKey chunkKey, InMemoryChunk chunk)
    {
        _chunksBeingPersisted.TryAdd(chunkKey, chunk);
    }

    /// <summary>
    /// A key whose write is still pending counts as not on disk even if an older file exists, so
    /// waiters keep waiting until the new write finishes.
    /// </summary>
    internal bool ContainsChunkKeyOnDisk(ChunkKey chunkKey)
    {
        if (_chunksBeingPersisted.ContainsKey(chunkKey))
        {
            return false;
        }

        return ContainsReadCacheChunkKeyOnDisk(chunkKey) || ContainsFlushCacheChunkKeyOnDisk(chunkKey);
    }


    /// <summary>
    /// Only keys with a pending local part that are not yet on disk are handed to the tracker. If
    /// no keys remain, the tracker is given an empty list.
    /// </summary>
    public Task WaitUntilAllChunksOnDiskAsync(IReadOnlyCollection<ChunkKey> chunkKeys, CancellationToken token)
    {
        return _chunkTracker.WaitForAllAsync(chunkKeys
            .Where(chunkKey => chunkKey.HasPendingLocalPart)
            .Where(chunkKey => !ContainsChunkKeyOnDisk(chunkKey))
            .ToList(),
            token);
    }

    public Task ClearForTestAsync()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        return TryClearForTestAsync();
    }

    /// <summary>
    /// Errors are logged and swallowed, and the wait for pending writes gives up after 5 seconds
    /// before the data directory is deleted.
    /// </summary>
    private async Task TryClearForTestAsync()
    {
        try
        {
            ClearOffloadQueueForTest();
            _chunksBeingPersisted.Clear();

            using var clearTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await WaitForPendingWritesForTestAsync(clearTokenSource.Token);

            Directory.Delete(_cacheConfigProvider.DiskCacheDataLocation, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to clear L1Cache");
        }
    }

    /// <summary>
    /// The channel and its token source are replaced before the old source is cancelled. The old
    /// consumer stops, and queued requests are left with the discarded channel.
    /// </summary>
    private void ClearOffloadQueueForTest()
    {
        var oldTokenSource = _addFlushCacheEntryConsumerTokenSource;
        _addFlushCacheEntryConsumerTokenSource = new CancellationTokenSource();
        _addFlushCacheEntryRequestQueue = Channel.CreateUnbounded<OffloadRequest>();
        oldTokenSource.Cancel();
        oldTokenSource.Dispose();
        var token = _addFlushCacheEntryConsumerTokenSource.Token;
        _ = Task.Run(() => OffloadRequestQueueConsumer(token), token);
    }

    private async Task WaitForPendingWritesForTestAsync(CancellationToken token = default)
    {
        while (!_chunksBeingPersisted.IsEmpty && !token.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// Creates the heartbeat file on first use, creating its directory if needed, and then stamps
    /// it with the time source's current time. Any failure is logged and reported to the failure
    /// handler as a file creation failure.
    /// </summary>
    [SuppressMessage("ReSharper", "MethodSupportsCancellation")]
    public void TryUpdateHeartbeatOnce()
    {
        try
        {
            var heartbeatFileLocation = GetClientHeartbeatFileLocation();
            if (!File.Exists(heartbeatFileLocation))
            {
                try
                {
                    _diskOperations.CreateFile(heartbeatFileLocation).Dispose();
                }
                catch (DirectoryNotFoundException _)
                {
                    var heartbeatFileDirectoryLocation = Path.GetDirectoryName(heartbeatFileLocation);
                    if (heartbeatFileDirectoryLocation == null)
                    {
                        _logger.LogError("Failed to update heartbeat file: couldn't get parent directory name from heartbeat file location ({Location})", heartbeatFileLocation);
                        return;
                    }

                    _diskOperations.CreateDirectory(heartbeatFileDirectoryLocation);
                    _diskOperations.CreateFile(heartbeatFileLocation).Dispose();
                }
            }

            File.SetLastWriteTimeUtc(heartbeatFileLocation, _timeSource.UtcNow().DateTime);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to update heartbeat file");
            _l1CacheFailureHandler.NotifyCacheFileCreationFailure();
        }
    }

    /// <summary>
    /// Used by the cleaner to take the same exclusive gate as writers. The returned handle releases
    /// the lock first and then the gate reservation. If acquisition throws, the reservation is
    /// released at once.
    /// </summary>
    public async Task<IDisposable> AcquireSharedWriteLockAsync(ChunkKey chunkKey)
    {
        var gateReservation = _chunkKeyGates.GetOrCreate(chunkKey);
        IDisposable slot;
        try
        {
            slot = await gateReservation.Value.AcquireWriteLockAsync();
        }
        catch (Exception)
        {
            gateReservation.Dispose();
            throw;
        }

        return new DisposeNotifier(() =>
        {
            slot.Dispose();
            gateReservation.Dispose();
        });
    }

    public Task<bool> TryCleanUpEntriesAsync(long? usageTargetBytes = null)
    {
        return _l1CacheCleaner.TryCleanUpEntriesAsync(IsCacheFileReserved, AcquireSharedWriteLockAsync, usageTargetBytes);
    }

    public string GetClientHeartbeatFileLocation()
    {
        return GetClientHeartbeatFileLocation(ClientId);
    }

    /// <summary>
    /// The path is DiskCacheDataLocation/clientHeartbeats/&lt;id&gt;.suiteheartbeat. A GUID client
    /// id has no dot, so ChangeExtension simply appends the extension.
    /// </summary>
    public string GetClientHeartbeatFileLocation(string clientId)
    {
        var name = Path.ChangeExtension(clientId, HeartbeatFileExtension);
        return Path.Join(
            _cacheConfigProvider.DiskCacheDataLocation,
            "clientHeartbeats",
            name);
    }

    private bool HasActiveHeartbeat(string clientId)
    {
        var expirationCliff = _timeSource.UtcNow() - TimeSpan.FromHours(1);

        return IsHeartbeatFileActive(GetClientHeartbeatFileLocation(clientId), expirationCliff);
    }

    /// <summary>
    /// A file counts as active only if it exists and was written strictly after the cliff. A write
    /// exactly at the cliff counts as expired.
    /// </summary>
    public static bool IsHeartbeatFileActive(string heartbeatFileLocation, DateTimeOffset expirationCliff)
    {
        var file = new FileInfo(heartbeatFileLocation);
        var isExpired = file.LastWriteTimeUtc <= expirationCliff;
        return file.Exists && !isExpired;
    }

    /// <summary>
    /// A flush file is reserved when its client id suffix is this client, a resumable upload
    /// client, or a client with an active heartbeat. For example, the extension ".suitefscfwriting"
    /// followed by this ClientId is always reserved.
    /// </summary>
    private bool IsCacheFileReservedForFlushCache(FileInfo file)
    {
        if (file.Extension == TempFileExtension)
        {
            return false;
        }

        if (!file.Extension.StartsWith(FlushCacheFileExtensionPrefix))
        {
            return false;
        }

        var uploadInstanceId = file.Extension[FlushCacheFileExtensionPrefix.Length..];

        return uploadInstanceId == ClientId || _resumableClientIds.Contains(uploadInstanceId) || HasActiveHeartbeat(uploadInstanceId);
    }

    private bool IsCacheFileReservedForPreCache(FileInfo file, ChunkKey chunkKey)
    {
        if (file.Extension == TempFileExtension)
        {
            return false;
        }

        return _driveRepository.GetAllDrives().Any(drive => drive.L1PreCacheChunkReservations.Contains(chunkKey));
    }

    /// <summary>
    /// A pre-cache reservation protects a file only while the pre-cache is not full. Otherwise the
    /// flush-cache rule decides.
    /// </summary>
    public bool IsCacheFileReserved(FileInfo file, ChunkKey chunkKey)
    {
        if (IsCacheFileReservedForPreCache(file, chunkKey))
        {
            if (!_l1CacheUtilization.IsPreCacheFull())
            {
                return true;
            }
        }
        return IsCacheFileReservedForFlushCache(file);
    }

    /// <summary>
    /// One queued flush-cache write. The token cancels this request only, while the consumer token
    /// stops all requests.
    /// </summary>
    private record OffloadRequest
    {
        public required EncryptableChunkKey ChunkKey { get; init; }
        public required InMemoryChunk InMemoryChunk { get; init; }
        public required Action<OnDiskChunk> OnEntryAdded { get; init; }
        public required CancellationToken Token { get; init; }
    }

    /// <summary>
    /// Both flags are set under one lock. Of the two Record calls for a key, only the one that runs
    /// second sees both flags true, so finalization happens at most once per state.
    /// </summary>
    private sealed class FlushCacheOffloadState
    {
        private readonly object _gate = new();
        private bool _isOffloaded;
        private bool _isUploadCompleted;

        public bool RecordOffloadedAndShouldFinalize()
        {
            lock (_gate)
            {
                _isOffloaded = true;

                return ShouldFinalize();
            }
        }

        public bool RecordUploadCompletedAndShouldFinalize()
        {
            lock (_gate)
            {
                _isUploadCompleted = true;

                return ShouldFinalize();
            }
        }

        private bool ShouldFinalize()
        {
            return _isOffloaded && _isUploadCompleted;
        }
    }
}
