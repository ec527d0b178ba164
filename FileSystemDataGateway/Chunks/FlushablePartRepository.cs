/*
 * Keeps written file parts in memory or on disk until they are uploaded as multipart asset parts,
 * and serves chunk reads from them in the meantime. Adding a part records it in _parts and adds
 * its length to the pending byte count. New in-memory chunks are offered to the L1 cache, which
 * swaps them for OnDiskChunk through a callback, and the part is then handed to the
 * smallest-files-first consumer. A background loop takes a persist slot for each consumed part and
 * queues it by file node id and part index, and HandlePersistAsync streams it through MD5 hashing
 * and rate limiting to the Frame API. Reads try the live in-memory chunk first, then the in-flight
 * deduplicator, the memory cache, the L1 cache, the on-disk chunk and finally a ranged GET of the
 * uploaded part.
 */
using System.Net.Http.Headers;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Chunks.ObjectStore;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Parts;
using FileSystemDataGateway.Chunks.Upload;
using FrameApi;
using static FrameApi.Checksum;
using FrameApi.Client;
using FrameApi.RateLimiting;
using Microsoft.Extensions.Logging;
using FileSystemDataGateway.Errors;

namespace FileSystemDataGateway.Chunks;

/// <summary>
/// Thread-safe
/// </summary>
public sealed class FlushablePartRepository : IFlushablePartRepository, IDisposable
{
    /// <summary>
    /// Holds persist entries keyed by PersistQueueKey, so entries for the same file node id and
    /// part index share one queue; each entry is handed to HandlePersistAsync.
    /// </summary>
    private readonly FlushablePartQueueRepository<PersistQueueKey, PersistQueueIndexedEntry> _flushQueues;
    /// <summary>
    /// Maps part id to part; every access goes through the Synchronized helpers TryGetPart,
    /// InsertPart, TryRemove and BuildPartsCopy, which lock on this instance.
    /// </summary>
    private readonly Dictionary<string, FlushablePart> _parts = new();
    private readonly IPartMath _partMath;
    private readonly IL1Cache _l1Cache;
    private readonly IFrameApiClient _frameApiClient;
    private readonly IChunkMemoryCache _memoryCache;
    private readonly ChunkConfig _chunkConfig;
    private readonly ILogger<FlushablePartRepository> _logger;
    private readonly IInMemoryChunkFactory _chunkFactory;
    /// <summary>
    /// Cancelled in Dispose; its token is passed to encryption key waits, slot acquisition, L1
    /// offloads and on-disk reads.
    /// </summary>
    private readonly CancellationTokenSource _disposeTokenSource = new CancellationTokenSource();
    private readonly CancellationToken _disposeToken;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo;
    /// <summary>
    /// Deduplicates concurrent loads of one chunk key; the returned index is 0 only for the caller
    /// whose load produced the chunk.
    /// </summary>
    private readonly Concurrency.KeyedInFlight<ChunkKey, InMemoryChunk> _keyedInFlight = new();
    private readonly FlushablePartStreamFactory _flushablePartStreamFactory;
    private readonly IMultipartUploadUrlRepository _multipartUploadUrlRepository;
    private readonly IRateLimiters _rateLimiters;
    private readonly Concurrency.ThreadSafeFlag _isDisposed = new();
    /// <summary>
    /// Counts bytes of parts that are registered for upload and not yet persisted;
    /// ResumeAlreadyUploadedPart adds nothing here.
    /// </summary>
    private readonly Concurrency.ThreadSafeCounter _totalPendingBytes = new(0);
    /// <summary>
    /// Bounds concurrent part uploads; PersistParallelism reports its TargetTotalSlots.
    /// </summary>
    private readonly ITimedRequestRegulator _persistRegulator;
    private readonly QueueConsumer _smallestFilesFirstQueueConsumer;

    public int PartCount => _parts.Count;
    public int PersistParallelism => _persistRegulator.TargetTotalSlots;
    public int PersistQueueCount => _flushQueues.QueueCount;
    public long PriorityQueueCount => _smallestFilesFirstQueueConsumer.PartCount;

    public FlushablePartRepository(
        ChunkConfig chunkConfig, 
        IPartMath partMath, 
        IChunkMemoryCache memoryCache, 
        IL1Cache l1Cache,
        IFrameApiClient frameApiClient, 
        IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo, 
        FlushablePartStreamFactory flushablePartStreamFactory,
        IMultipartUploadUrlRepository multipartUploadUrlRepository,
        IRateLimiters rateLimiters, 
        QueueConsumer smallestFilesFirstQueueConsumer, 
        ILogger<FlushablePartRepository> logger, 
        IInMemoryChunkFactory chunkFactory, 
        ITimedRequestRegulator? startPersistRegulator = null)
    {
        _smallestFilesFirstQueueConsumer = smallestFilesFirstQueueConsumer;
        _flushablePartStreamFactory = flushablePartStreamFactory;
        _multipartUploadUrlRepository = multipartUploadUrlRepository;
        _encryptionKeyRepo = encryptionKeyRepo;
        _chunkConfig = chunkConfig;
        _logger = logger;
        _chunkFactory = chunkFactory;
        _l1Cache = l1Cache;
        _frameApiClient = frameApiClient;
        _memoryCache = memoryCache;
        _partMath = partMath;
        _rateLimiters = rateLimiters;
        // Starts on the thread pool the loop that moves parts from the priority consumer into
        // _flushQueues.
        Task.Run(ConsumeSmallestFilesFirstQueueAsync);

        _flushQueues = new FlushablePartQueueRepository<PersistQueueKey, PersistQueueIndexedEntry>(HandlePersistAsync, _logger);
        // Without an injected regulator, the chunk-oriented one from
        // TimedRequestRegulator.ForChunks is used.
        _persistRegulator = startPersistRegulator ?? TimedRequestRegulator.ForChunks(nameof(FlushablePartRepository), logger);

        _disposeToken = _disposeTokenSource.Token;
    }
    public long TotalPendingBytes => _totalPendingBytes.Get();

    public void Dispose()
    {
        // TrySet succeeds once, so repeated Dispose calls return here and do nothing.
        if (!_isDisposed.TrySet())
        {
            return;
        }

        // Cancelling first lets pending waits on _disposeToken end before the queues and consumer
        // are disposed.
        _disposeTokenSource.Cancel();
        _disposeTokenSource.Dispose();
        _flushQueues.Dispose();
        _smallestFilesFirstQueueConsumer.Dispose();
        // Each remaining part's length is taken off the pending count before the part is disposed.
        foreach (var part in _parts.Values)
        {
            _totalPendingBytes.Subtract(part.ContentLength);
            part.Dispose();
        }
        _parts.Clear();
    }

    public async Task AddAsync(WritablePart writablePart)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        // A part whose contents are empty after dropping padding is neither registered nor
        // uploaded.
        var chunks = writablePart.GetContentsCopyWithoutPadding().ToArray();
        if (chunks.Length == 0)
        {
            return;
        }
        // Every chunk except the last counts as full size. For example, with MaxByteSize 4,194,304
        // and three chunks whose last holds 1,000 bytes, ContentLength is 2 * 4,194,304 + 1,000 =
        // 8,389,608; IsComplete starts all false.
        var flushablePart = new FlushablePart(writablePart.FileHandle, writablePart.PartKey, writablePart.PartId, chunks, (chunks.Length - 1) * _chunkConfig.MaxByteSize + chunks.Last().Length, Enumerable.Repeat(false, chunks.Length).ToArray());
        // InsertPart throws ArgumentException on a duplicate part id, before any bytes are
        // counted.
        InsertPart(writablePart.PartId, flushablePart);
        _totalPendingBytes.Add(flushablePart.ContentLength);
        await EnqueueOffloadRequestAsync(flushablePart);
    }

    public async Task<FlushablePart> AddEmptyPartAsync(PartKey partKey, int contentLength)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        // Has no chunks and a fresh GUID id; HandlePersistAsync uploads contentLength zero bytes
        // for such a part.
        var flushablePart = new FlushablePart(null, partKey, Guid.NewGuid().ToString(), [], 
            contentLength, []);
        InsertPart(flushablePart.PartId, flushablePart);
        _totalPendingBytes.Add(flushablePart.ContentLength);
        await EnqueueOffloadRequestAsync(flushablePart);
        return flushablePart;
    }

    public void ResumeAlreadyUploadedPart(PartKey partKey, string partId, int contentLength, IReadOnlyList<RemoteOnlyChunk> chunks)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        // Its chunks are remote only and it is marked uploaded, so it is neither counted as
        // pending nor queued; it stays registered so chunk reads can still be served through the
        // cache and ranged-read path.
        var flushablePart = new FlushablePart(null, partKey, partId, chunks.ToArray<IChunk>(), contentLength, new bool[chunks.Count]);
        flushablePart.RecordUploadCompleted();
        InsertPart(partId, flushablePart); 
    }
    
    public async Task ResumePartAsync(PartKey partKey, string partId, IReadOnlyList<OnDiskChunk> chunks, int contentLength)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        // The chunks are already on disk, so the L1 offload step is skipped and the part goes
        // straight to the priority queue.
        var flushablePart = new FlushablePart(null, partKey, partId, chunks.ToArray<IChunk>(), contentLength,
            Enumerable.Repeat(false, chunks.Count).ToArray());
        InsertPart(partId, flushablePart);
        _totalPendingBytes.Add(contentLength);
        await _smallestFilesFirstQueueConsumer.EnqueueAsync(flushablePart);
    }

    /// <summary>
    /// This attempts to get a given chunk.  If this chunk cannot be gotten, this returns null
    /// </summary>
    /// <param name="chunkKey"></param>
    /// <returns></returns>
    public async Task<InMemoryChunk?> TryGetChunkAsync(ChunkKey chunkKey, ITimedRequestMonitor? timedRequestMonitor = null)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        if (chunkKey.PartId is null || !TryGetPart(chunkKey.PartId, out var part))
        {
            return null;
        }
        // GetChunkIndexInPart maps the file-wide chunk index to a position inside the part; the
        // first tuple element is unused here.
        var (_, chunkIndexInPart) = _partMath.GetChunkIndexInPart((int)chunkKey.ChunkIndex);
        return await ReadChunkFromPartAsync(chunkKey, part, chunkIndexInPart, timedRequestMonitor);
    }

    public bool ContainsChunkKey(ChunkKey chunkKey)
    {
        // Checks only that the part is registered, not that the chunk at that key is readable.
        return chunkKey.PartId is not null && TryGetPart(chunkKey.PartId, out _);
    }

    public async Task ReadChunkToL1DiskCacheAsync(ChunkKey chunkKey, ITimedRequestMonitor? timedRequestMonitor = null)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        if (chunkKey.PartId is null || !TryGetPart(chunkKey.PartId, out var part))
        {
            return;
        }
        var (_, chunkIndexInPart) = _partMath.GetChunkIndexInPart((int)chunkKey.ChunkIndex);
        // Parts without HasOffloaded set are skipped, and the call does nothing.
        if (!part.HasOffloaded)
        {
            return;
        }
        
        // The chunk is disposed by using when the method ends; the call runs only for what
        // ReadFromL1CacheAsync does while filling it.
        using var chunk = await ReadFromInFlightReadsAsync(chunkKey, async () =>
        {
            var chunk = await _chunkFactory.CreateAsync(chunkKey, _chunkConfig.MaxByteSize);
            
            try
            {
                await ReadFromL1CacheAsync(part, chunkIndexInPart, chunk, timedRequestMonitor);
                // The extra reference is taken before finally drops the creator's own, so the
                // returned chunk stays alive for the caller.
                return chunk.GetReference();
            }
            finally
            {
                chunk.Dispose();
            }
        });
    }

    /// <summary>
    /// For parts of the uploaded asset, chunks listed in the manifest are marked complete and
    /// released from both caches. The part is then removed and disposed even when some of its
    /// chunks were not listed. After Dispose the call is ignored.
    /// </summary>
    public void RekeyPartsAfterAssetUploadComplete(string uploadedAssetId, WritableChunkManifest manifest)
    {
        if (_isDisposed.Value)
        {
            return;
        }

        // Copy to do subsequent stuff outside of monitor
        var partsCopy = BuildPartsCopy();
        // Uses a set so the membership test for each chunk does not rescan the manifest.
        var manifestChunkKeys = manifest.ChunkKeys.ToHashSet();

        foreach (var part in partsCopy)
        {
            // Skips parts with no asset id yet and parts belonging to another asset.
            if (!part.PartKey.FileNodeIdentity.TryGetAssetId(out var assetId) || assetId != uploadedAssetId)
            {
                continue;
            }

            for (int chunkIndex = 0; chunkIndex < part.Contents.Length; chunkIndex++)
            {
                var currentChunk = part.Contents[chunkIndex];

                if (!manifestChunkKeys.Contains(currentChunk.Key))
                {
                    continue;
                }

                // Once marked complete, ReadChunkFromPartAsync returns null for this chunk instead
                // of loading it.
                part.IsComplete[chunkIndex] = true;
                _memoryCache.CompleteAssetFlush(currentChunk.Key);
                _l1Cache.CompleteAssetFlush(currentChunk.Key);
            }
            TryRemove(part.PartId);
        }
    }

    /// <summary>
    /// Fails, removes and disposes every part of the given file, and releases its chunks; the
    /// result is true in every path.
    /// </summary>
    public bool TryCleanupPartIfFailed(UploadingFile fileNodeIdentity)
    {
        if (_isDisposed.Value)
        {
            return true;
        }

        // Copy to do subsequent stuff outside of monitor
        var partsCopy = BuildPartsCopy();
        
        foreach (var part in partsCopy)
        {
            if (part.PartKey.FileNodeIdentity != fileNodeIdentity)
            {
                continue;
            }

            part.RecordUploadFailed();
            TryRemove(part.PartId);
            foreach (var chunk in part.Contents)
            {
                chunk.Dispose();
                // `IsFailed != false` is true both when there is no file handle and when the
                // handle has failed.
                if (part.FileHandle?.IsFailed != false)
                {
                    // This is the reason we aren't removing from remote, inside CompletePart success, the file is deleted if possible
                    // This means everything within needs to be cleaned up
                    _l1Cache.CompletePartFlush(chunk.Key, GetClientIdIfOnDisk(chunk));
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Synchronized methods lock on this instance, which serialises them against the other helpers
    /// that touch _parts.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void TryRemove(string partId)
    {
        if (_parts.Remove(partId, out var removedPart))
        {
            removedPart.Dispose();
        }
    }

    private static string? GetClientIdIfOnDisk(IChunk chunk)
    {
        // Only OnDiskChunk carries a client id; other chunk kinds give null to the L1 cache.
        if (chunk is not OnDiskChunk disk)
        {
            return null;
        }
        return disk.ClientId;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool TryGetPart(string partId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out FlushablePart? part)
    {
        return _parts.TryGetValue(partId, out part);
    }

    /// <summary>
    /// Returns each chunk's length in part order, or null when the part id is not registered.
    /// </summary>
    public int[]? TryGetPartChunkLengths(string partId)
    {
        if (!TryGetPart(partId, out var part))
        {
            return null;
        }

        var lengths = new int[part.Contents.Length];
        for (int i = 0; i < part.Contents.Length; i++)
        {
            lengths[i] = part.Contents[i].Length;
        }
        return lengths;
    }

    /// <summary>
    /// Returns a snapshot so callers can iterate without holding the lock and can call TryRemove
    /// while iterating.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private List<FlushablePart> BuildPartsCopy()
    {
        return _parts.Values.ToList();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private void InsertPart(string partId, FlushablePart flushablePart)
    {
        if (!_parts.TryAdd(partId, flushablePart))
        {
            throw new ArgumentException("Cannot add part with an existing part id");
        }
    }

    

    /// <summary>
    /// Waits for the file's encryption key, then asks the L1 cache to offload each in-memory chunk.
    /// When a chunk lands on disk, its callback puts the OnDiskChunk into the part and disposes the
    /// memory copy. Any exception, including cancellation or a chunk that is not in memory, is
    /// logged, and the part is queued for upload regardless.
    /// </summary>
    private async Task EnqueueOffloadRequestAsync(FlushablePart part)
    {
        try
        {
            var encryptionKey = await _encryptionKeyRepo.GetOrWaitForEncryptionKeyAsync(part.PartKey.FileNodeIdentity, _disposeToken);
            foreach (var chunk in part.Contents)
            {
                if (chunk is not InMemoryChunk inMemoryChunk)
                {
                    throw new Exception($"Expected {nameof(InMemoryChunk)} for key {chunk.Key}, but did not have one");
                }

                var encryptableKey = inMemoryChunk.Key.AsEncryptable(encryptionKey);
                _l1Cache.TryEnqueueFlushingChunkOffload(encryptableKey,
                    inMemoryChunk.GetReference,
                    (OnDiskChunk diskChunk) =>
                    {
                        // The slot is recomputed from the chunk's key rather than from the loop
                        // position.
                        var (_, index) = _partMath.GetChunkIndexInPart((int)inMemoryChunk.Key.ChunkIndex);
                        part.Contents[index] = diskChunk;
                        inMemoryChunk.Dispose();
                    },
                    _disposeToken);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to offload to disk, persisting. fnid: {}",
                part.PartKey.FileNodeIdentity.FileNodeId);
        }

        await _smallestFilesFirstQueueConsumer.EnqueueAsync(part);
    }
    private Task ConsumeSmallestFilesFirstQueueAsync()
    {
        return _smallestFilesFirstQueueConsumer.ConsumeUntilCancelledAsync(async part =>
        {
            // The slot is taken before queuing, so the regulator bounds how many parts wait in or
            // run through the flush queues; HandlePersistAsync releases it.
            var persistSlot = await _persistRegulator.AcquireSlotAsync(_disposeToken);
            var entry = new PersistQueueIndexedEntry
            {
                Part = part,
                PersistSlot = persistSlot
            };

            _flushQueues.Enqueue(entry.Key, entry);
        }, _disposeToken);
    }

    // Only one thread at a time will access this method during its execution
    // This is based off of the key assigned in ConsumeSmallestFilesFirstQueueAsync
    private async Task HandlePersistAsync(PersistQueueIndexedEntry entry)
    {
        // The slot is released on every exit, including the early return for an unregistered part.
        using var persistSlot = entry.PersistSlot;
        if (!TryGetPart(entry.Part.PartId, out _))
        {
            // Edge case, this means FlushablePart.Dispose was called.  At the present, this means everything is stored remotely so there
            // is no need to attempt to consume this chunk, we can just continue
            return;
        }

        var part = entry.Part;
        try
        {

            Exception? backupException = null;
            try
            {
                var assetUploadDetails = await part.PartKey.FileNodeIdentity.WaitForAssetUploadDetails();
                var assetUploadID = assetUploadDetails.AssetId;
                // Part numbers are one-based, so PartIndex 0 uploads as part 1.
                var partNumber = part.PartKey.PartIndex + 1;
                
                // The part's chunk count is the weight this request carries in the regulator.
                var chunksPerPart = _partMath.GetChunkCount(part.PartKey.PartIndex);
                var contentLength = part.ContentLength;
                Stream uploadContentStream;
                if (part.Contents.Length == 0)
                {
                    uploadContentStream = new ZeroStream(contentLength);
                }
                else
                {
                    uploadContentStream = await _flushablePartStreamFactory.CreateAsync(part);
                }
                // Reads pass through the rate limiter into the hashing stream and then the content
                // stream, so the MD5 covers exactly the bytes sent.
                await using (uploadContentStream)
                await using (var hashingStream = new HashingStream(uploadContentStream, HashAlgorithm.MD5, _logger))
                await using (var rateLimitedStream = new RateLimitedStream(hashingStream, _rateLimiters.UploadRateLimiter))
                {
                    // The part URL is fetched through a delegate, and the checksum is passed as a
                    // method so it is read from the hashing stream when the client asks for it.
                    await _persistRegulator.MonitorRequestAsync(() =>
                        _frameApiClient.PutAssetPartContentsAsync(
                            () => _multipartUploadUrlRepository.GetPartWithUrlsAsync(
                                assetUploadID,
                                partNumber),
                            assetUploadDetails.ContentType,
                            rateLimitedStream,
                            hashingStream.GetChecksum,
                            $"AssetId: {assetUploadID}"),
                        chunksPerPart);
                    // Reached only when the PUT did not throw.
                    part.RecordUploadCompleted();
                }
            }
            catch (Exception e)
            {
                backupException = e;
            }

            // On failure the file handle is marked failed, with ProxyAuthenticationException
            // mapped to ProxyAuthError and anything else to UploadError. The part itself stays
            // registered.
            if (backupException is not null)
            {
                _logger.LogError(backupException, "Failed to upload part {pid}, {partkey}", part.PartId, part.PartKey);
                if (part.FileHandle is not null)
                {
                    var fileSystemErrorType = backupException is ProxyAuthenticationException
                        ? FileSystemErrorType.ProxyAuthError
                        : FileSystemErrorType.UploadError;
                    await part.FileHandle.SetFailedAsync(fileSystemErrorType);
                }
                part.RecordUploadFailed();
            }
        }
        finally
        {
            // Runs after both success and failure, so the pending count drops once per handled
            // part.
            _totalPendingBytes.Subtract(part.ContentLength);
        }

        foreach (var chunk in part.Contents)
        {
            // This method will determine if this chunk is a cached downloaded chunk (and therefore still waiting in L1) OR it is a chunk
            // from an already created file being rotated to the cloud.  In the first case, we queue up deletion from disk.  In the second
            // chunk we are finished with the chunk as our job is done as it is now in the cloud.
            _l1Cache.CompletePartFlush(chunk.Key, GetClientIdIfOnDisk(chunk));
        }
    }

    /// <summary>
    /// Returns a live in-memory chunk directly. A chunk already marked complete yields null, and
    /// anything else is loaded once through the deduplicator and the memory cache.
    /// </summary>
    private async Task<InMemoryChunk?> ReadChunkFromPartAsync(ChunkKey chunkKey, FlushablePart part, int chunkIndexInPart, ITimedRequestMonitor? timedRequestMonitor)
    {
        if (part.Contents[chunkIndexInPart] is InMemoryChunk inMemoryChunk)
        {
            // TryGetReference fails once the chunk is disposed, for instance after the offload
            // callback swapped it for an OnDiskChunk.
            if (inMemoryChunk.TryGetReference(out var reference))
            {
                return reference;
            }
        }
        if (part.IsComplete[chunkIndexInPart])
        {
            return null;
        }

        return await ReadFromInFlightReadsAsync(chunkKey, () => ReadFromMemoryCacheAsync(part, chunkIndexInPart, chunkKey, timedRequestMonitor));
    }

    /// <summary>
    /// A result from another caller's load may already be disposed, so its reference is retried.
    /// The loop stops after 100 such failures and throws InMemoryChunkDisposedException.
    /// </summary>
    internal async Task<InMemoryChunk?> ReadFromInFlightReadsAsync(ChunkKey key, Func<Task<InMemoryChunk?>> fallbackAction)
    {
        const int maxAttempts = 100;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var (chunk, index) = await _keyedInFlight.GetOrAddWithIndexAsync(key, fallbackAction);

            // If we created this chunk, return reference to avoid disposed check
            if (index == 0)
            {
                return chunk;
            }

            if (chunk.TryGetReference(out var reference))
            {
                return reference;
            }
        }

        throw new InMemoryChunkDisposedException();
    }

    private Task<InMemoryChunk> ReadFromMemoryCacheAsync(FlushablePart part, int chunkIndexInPart, ChunkKey chunkKey, ITimedRequestMonitor? timedRequestMonitor)
    {
        // On a memory cache miss, the cache's new chunk is filled through the L1 path.
        return _memoryCache.GetOrAddAsync(chunkKey, async newChunk => await ReadFromL1CacheAsync(part, chunkIndexInPart, newChunk, timedRequestMonitor));
    }

    private async Task ReadFromL1CacheAsync(FlushablePart part, int chunkIndexInPart, InMemoryChunk chunk, ITimedRequestMonitor? timedRequestMonitor)
    {
        // The L1 cache is tried first; on a miss the callback reads the part's on-disk chunk if
        // there is one, else the object store.
        await _l1Cache.FillOrAddAsync(chunk.Key, chunk, _encryptionKeyRepo.TryGetEncryptionKeyForChunkKey, async newChunk =>
        {
            if (part.Contents[chunkIndexInPart] is OnDiskChunk onDiskChunk && await TryReadFromOnDiskChunkAsync(onDiskChunk, newChunk))
            {
                return;
            }

            await ReadFromObjectStoreAsync(part, chunkIndexInPart, newChunk, timedRequestMonitor);

        });
    }

    /// <summary>
    /// Any read failure is logged at trace level and reported as false, which makes the caller fall
    /// back to the remote read.
    /// </summary>
    private async Task<bool> TryReadFromOnDiskChunkAsync(OnDiskChunk onDiskChunk, InMemoryChunk targetChunk)
    {
        try
        {
            await onDiskChunk.ReadIntoMemoryAsync(targetChunk, _disposeToken);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogTrace(e, "OnDiskChunk read failed for {ChunkKey}; falling back to remote",
                targetChunk.Key);
            return false;
        }
    }

    private async Task ReadFromObjectStoreAsync(FlushablePart part, int chunkIndexInPart,  InMemoryChunk chunk, ITimedRequestMonitor? timedRequestMonitor)
    {
        var assetUploadDetails = await part.PartKey.FileNodeIdentity.WaitForAssetUploadDetails();
        var partNumber = part.PartKey.PartIndex + 1;
        if (timedRequestMonitor is not null)
        {
            // The remote read counts as a single request of weight 1 in the caller's monitor.
            await timedRequestMonitor.MonitorRequestAsync(() =>
                    ReadObjectFromObjectStoreAsync(part, chunkIndexInPart, chunk, assetUploadDetails,
                        partNumber),
                1);
        }
        else
        {
            await ReadObjectFromObjectStoreAsync(part, chunkIndexInPart, chunk, assetUploadDetails,
                partNumber);
        }
    }

    private async Task ReadObjectFromObjectStoreAsync(FlushablePart part, int chunkIndexInPart, InMemoryChunk chunk, AssetUploadDetails assetUploadDetails, int partNumber)
    {
        // Chunks inside a part are laid out back to back at full size; index 2 with MaxByteSize
        // 4,194,304 starts at 8,388,608.
        var partOffset = chunkIndexInPart * _chunkConfig.MaxByteSize;
        var bodyResponse = await _frameApiClient.GetAssetPartContentsAsync(
            () => _multipartUploadUrlRepository.GetPartWithUrlsAsync (assetUploadDetails.AssetId, partNumber),
            GetChunkByteRange(part, chunkIndexInPart, partOffset));
        await chunk.PopulateFromSourceAsync(bodyResponse, _chunkConfig.MaxByteSize);
    }

    private RangeHeaderValue GetChunkByteRange(FlushablePart part, int chunkIndexInPart, int partOffset)
    {
        var start = partOffset;
        // The HTTP range end is inclusive, hence the minus one; a 1,000-byte chunk at offset
        // 8,388,608 requests bytes 8,388,608 through 8,389,607.
        var length = Math.Min(_chunkConfig.MaxByteSize, part.Contents[chunkIndexInPart].Length);
        return new RangeHeaderValue(start, start + length - 1);
    }
    /// <summary>
    /// Pairs a part with the persist slot it holds; Key is rebuilt from the part on each access.
    /// </summary>
    private record PersistQueueIndexedEntry
    {
        public required FlushablePart Part { get; init; }
        public required IDisposable PersistSlot { get; init; }
        public PersistQueueKey Key => new()
        {
            FileNodeId = Part.FileNodeId,
            PartIndex = Part.PartKey.PartIndex,
        };
    }

    /// <summary>
    /// Record value equality makes keys with the same file node id and part index select the same
    /// flush queue.
    /// </summary>
    private record PersistQueueKey
    {
        public required string FileNodeId { get; init; }
        public required int PartIndex { get; init; }
    }
}
