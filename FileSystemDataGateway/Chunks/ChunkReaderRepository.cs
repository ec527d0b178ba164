/*
 * Resolves chunk content by checking, in order, the part being written, the parts awaiting flush,
 * the in-memory cache, the L1 disk cache and finally the object store. The part repositories are
 * queried with the full key, while the caches and the object store use the key stripped of part
 * info. Concurrent loads of the same stripped key are collapsed by a keyed in-flight table, so one
 * fetch is shared and the other callers take their own references. Object store downloads are
 * throttled by the shared download rate limiter and can be timed by an optional request monitor.
 */
using Concurrency;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Memory;
using FrameApi.RateLimiting;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public class ChunkReaderRepository : IChunkReaderRepository
{
    /// <summary>
    /// This is the upper bound on retries when a shared in-flight chunk is disposed before a waiter
    /// can take a reference on it.
    /// </summary>
    private const int MaxElementAccessAttempts = 100;

    private readonly ChunkConfig _chunkConfig;
    private readonly IChunkedAssetReader _chunkedAssetReader;
    private readonly IWritablePartRepository _writablePartRepository;
    private readonly IFlushablePartRepository _flushablePartRepository;
    private readonly IChunkMemoryCache _memoryCache;
    private readonly IL1Cache _l1Cache;
    private readonly IInMemoryChunkFactory _chunkFactory;
    private readonly IRateLimiters _rateLimiters;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo;
    private readonly KeyedInFlight<ChunkKey, InMemoryChunk> _keyedInFlight;

    public ChunkReaderRepository(
        ChunkConfig chunkConfig,
        IChunkedAssetReader chunkedAssetReader,
        IWritablePartRepository writablePartRepository,
        IFlushablePartRepository flushablePartRepository,
        IChunkMemoryCache memoryCache,
        IL1Cache l1Cache,
        IInMemoryChunkFactory chunkFactory,
        IRateLimiters rateLimiters,
        IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo,
        ILogger<ChunkReaderRepository> logger)
    {
        _chunkConfig = chunkConfig;
        _chunkedAssetReader = chunkedAssetReader;
        _writablePartRepository = writablePartRepository;
        _flushablePartRepository = flushablePartRepository;
        _memoryCache = memoryCache;
        _l1Cache = l1Cache;
        _chunkFactory = chunkFactory;
        _rateLimiters = rateLimiters;
        _encryptionKeyRepo = encryptionKeyRepo;
        _keyedInFlight = new KeyedInFlight<ChunkKey, InMemoryChunk>();
    }

    public int InFlightRequestCount => _keyedInFlight.Count();

    public Task<InMemoryChunk> GetChunkAsync(ChunkKey chunkKey)
    {
        // ReadAsync zero-fills for an empty key, but this path has no chunk to return and throws
        // instead.
        if (chunkKey.IsEmpty)
        {
            throw new Exception($"Failed to get empty chunk content for file node: {chunkKey.FileNodeIdentity}");
        }

        return ReadFromWriteBuffer(chunkKey, null);
    }

    public async ValueTask ReadAsync(
        ChunkReadRequest readRequest,
        ITimedRequestMonitor? timedRequestMonitor = null)
    {
        if (readRequest.Key.IsEmpty)
        {
            readRequest.ReadFromEmptyContent();
            return;
        }

        // The chunk is disposed once its bytes have been copied into the request's destination.
        using var chunk = await ReadFromWriteBuffer(readRequest.Key, timedRequestMonitor);
        readRequest.ReadFrom(chunk);
    }

    public async Task<bool> TryReadChunkToL1DiskCacheAsync(ChunkKey chunkKey, ITimedRequestMonitor? timedRequestMonitor = null)
    {
        // Only keys that resolve to an asset id can be staged on disk; all other keys report
        // false.
        if (chunkKey.FileNodeIdentity.TryGetAssetId(out _) is false)
        {
            return false;
        }

        // Chunks still in the writable part are not staged, so this returns false. Flushable parts
        // do their own staging and report true.
        if (_writablePartRepository.ContainsChunkKey(chunkKey))
        {
            return false;
        }

        if (_flushablePartRepository.ContainsChunkKey(chunkKey))
        {
            await _flushablePartRepository.ReadChunkToL1DiskCacheAsync(chunkKey, timedRequestMonitor);
            return true;
        }

        chunkKey = chunkKey.WithoutPartInfo();

        // A chunk already in memory is left where it is and false is returned; a chunk already on
        // disk needs no work and true is returned.
        if (_memoryCache.ContainsChunk(chunkKey))
        {
            return false;
        }

        if (_l1Cache.ContainsChunkKey(chunkKey))
        {
            return true;
        }

        using var chunk = await ReadFromInFlightReadsAsync(
            chunkKey,
            async () =>
            {
                // The new chunk is filled through the L1 cache, which falls back to the object
                // store, and a reference is handed to the in-flight table. The creator's own
                // handle is released in the finally, and the outer using releases the reference
                // this caller received.
                var chunk = await _chunkFactory.CreateAsync(chunkKey, _chunkConfig.MaxByteSize);
                try
                {
                    await ReadFromL1DiskCache(chunk, timedRequestMonitor);
                    return chunk.GetReference();
                }
                finally
                {
                    chunk?.Dispose();
                }
            });

        return true;
    }

    private async Task<InMemoryChunk> ReadFromWriteBuffer(
        ChunkKey chunkKey,
        ITimedRequestMonitor? timedRequestMonitor)
    {
        if (_writablePartRepository.TryGetChunk(chunkKey, out var writeBufferChunk))
        {
            return writeBufferChunk;
        }

        var flushedChunk = await _flushablePartRepository.TryGetChunkAsync(chunkKey, timedRequestMonitor);
        if (flushedChunk is not null)
        {
            return flushedChunk;
        }

        chunkKey = chunkKey.WithoutPartInfo();

        return await ReadFromInFlightReadsAsync(
            chunkKey,
            () => ReadFromMemoryCacheAsync(chunkKey, timedRequestMonitor));
    }

    internal async Task<InMemoryChunk> ReadFromInFlightReadsAsync(
        ChunkKey key,
        Func<Task<InMemoryChunk>> fallbackAction)
    {
        for (int i = 0; i < MaxElementAccessAttempts; i++)
        {
            (var inFlightOrAddedChunk, var inFlightOrAddedChunkIndex) =
                    await _keyedInFlight.GetOrAddWithIndexAsync(key, fallbackAction);

            // An index of 0 returns the chunk as delivered. Any other index must take its own
            // reference, and if that fails because the chunk was disposed in the meantime, the
            // lookup is repeated.
            if (inFlightOrAddedChunkIndex is 0)
            {
                return inFlightOrAddedChunk;
            }

            if (inFlightOrAddedChunk.TryGetReference(out var chunkReference))
            {
                return chunkReference;
            }
        }

        throw new InMemoryChunkDisposedException();
    }

    private Task<InMemoryChunk> ReadFromMemoryCacheAsync(
        ChunkKey chunkKey,
        ITimedRequestMonitor? timedRequestMonitor)
    {
        // On a miss, the memory cache supplies a chunk that is then filled from the L1 disk cache.
        return _memoryCache.GetOrAddAsync(chunkKey, chunk => ReadFromL1DiskCache(chunk, timedRequestMonitor));
    }

    private async Task ReadFromL1DiskCache(
        InMemoryChunk chunk,
        ITimedRequestMonitor? timedRequestMonitor)
    {
        // The L1 cache is given the encryption key lookup for the key and a fill callback. The
        // callback fetches from the object store, wrapped in the timed monitor when one is
        // supplied.
        await _l1Cache.FillOrAddAsync(
            chunkKey: chunk.Key,
            chunk: chunk,
            TryGetEncryptionKey,
            async newChunk =>
            {
                if (timedRequestMonitor is not null)
                {
                    await timedRequestMonitor.MonitorRequestAsync(() => FillFromObjectStoreAsync(newChunk));
                    return;
                }

                await FillFromObjectStoreAsync(newChunk);
            });
    }

    private byte[]? TryGetEncryptionKey(ChunkKey key)
    {
        return _encryptionKeyRepo.TryGetEncryptionKeyForIdentity(key.FileNodeIdentity);
    }

    private async Task FillFromObjectStoreAsync(InMemoryChunk chunk)
    {
        await using var retrievedContent = await _chunkedAssetReader.ReadAsync(chunk.Key);
        // Both streams are disposed by await using after the chunk is populated with the
        // configured maximum chunk size.
        await using var limitedRetrievedContent = new RateLimitedStream(retrievedContent, _rateLimiters.DownloadRateLimiter);

        await chunk
            .PopulateFromSourceAsync(limitedRetrievedContent, _chunkConfig.MaxByteSize);
    }
}
