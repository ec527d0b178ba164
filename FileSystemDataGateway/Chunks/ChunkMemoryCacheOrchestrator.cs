/*
 * Tracks registered chunk caches and evicts their oldest entries once their combined capacity
 * nears the read cache limit. Caches add and remove themselves through Register and Unregister.
 * The constructor starts a background runner with CleanupCacheIfNeeded and a delay of 100 ms
 * unless one is given. Cleanup begins when usage reaches a threshold set a margin of chunks below
 * the maximum. It then removes entries in order of creation time until usage falls to 60% of the
 * maximum.
 */
using System.Runtime.CompilerServices;
using Concurrency;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public sealed class ChunkMemoryCacheOrchestrator : IChunkMemoryCacheOrchestrator, IAsyncDisposable
{
    private readonly ChunkMemoryCacheConfig _memoryCacheConfig;
    private readonly ILogger<ChunkMemoryCacheOrchestrator> _logger;
    private readonly ConcurrentSet<IChunkMemoryCache> _caches = [];
    private readonly long _cleanupThreshold;

    public ChunkMemoryCacheOrchestrator(
        ChunkConfig chunkConfig,
        ChunkMemoryCacheConfig memoryCacheConfig,
        ILogger<ChunkMemoryCacheOrchestrator> logger,
        TimeSpan? cleanupDelay = null)
    {
        _memoryCacheConfig = memoryCacheConfig;
        _logger = logger;
        // With a 4096 MiB maximum, a margin of 50 and 1 MiB chunks, cleanup begins at 4096 - 50 =
        // 4046 MiB.
        _cleanupThreshold = memoryCacheConfig.MemoryReadCacheMaxSizeInBytes -
                            memoryCacheConfig.MemoryReadCacheChunksRemainingUntilCacheFilledToStartCleanup *
                            chunkConfig.MaxByteSize;
        Cleaner = new BackgroundTaskRunner(CleanupCacheIfNeeded,
            cleanupDelay ?? TimeSpan.FromMilliseconds(100), logger, false);
        Cleaner.TryStart();
    }

    public BackgroundTaskRunner Cleaner { get; }

    public long TotalEntryCount => _caches.Sum(cache => cache.Count);

    public async ValueTask DisposeAsync()
    {
        // Stops the background cleaner; registered caches and their entries are left as they are.
        await Cleaner.TryStopAndWaitAsync();
    }

    public void Register(IChunkMemoryCache cache)
    {
        _caches.Add(cache);
    }

    public void Unregister(IChunkMemoryCache cache)
    {
        _caches.Remove(cache);
    }

    private long CurrentUsage()
    {
        var allEntries = _caches.SelectMany(cache => cache.Entries);
        return allEntries.Aggregate(0L, (acc, entry) => acc + entry.Content.Capacity);
    }

    /// <summary>
    /// Synchronized locks on this instance, so only one cleanup pass runs at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void CleanupCacheIfNeeded()
    {
        var totalUsage = CurrentUsage();
        if (totalUsage < _cleanupThreshold) return;

        var allEntries = _caches
            .SelectMany(cache => cache.Entries)
            .OrderBy(entry => entry.CreatedAt);

        // With a 4096 MiB maximum, eviction stops once usage is at or below about 2458 MiB.
        var targetCleanupSize = (long)(_memoryCacheConfig.MemoryReadCacheMaxSizeInBytes * 0.6);
        foreach (var entry in allEntries)
        {
            if (totalUsage <= targetCleanupSize) return;
            var kvp = new KeyValuePair<ChunkKey, CacheEntry>(entry.Content.Key, entry);
            // The owning cache is not tracked, so every registered cache is offered the removal,
            // and usage drops by the entry's capacity for each removal that succeeds.
            foreach (var cache in _caches)
            {
                if (cache.TryRemoveEntryFromCache(kvp))
                {
                    totalUsage -= entry.Content.Capacity;
                }
            }
        }
    }
}
