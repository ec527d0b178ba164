/*
 * Caches filled in-memory chunks by key, and each chunk holds one slot of a semaphore that bounds
 * how many chunks can be allocated. GetOrAddAsync returns a reference to a cached chunk when one
 * can be taken. Otherwise it waits for a slot, then creates, fills and stores a new chunk together
 * with that slot. Removing an entry disposes both the chunk and its slot, which frees capacity.
 * The instance registers with the orchestrator when it is built and unregisters when disposed, so
 * the orchestrator can evict entries across all registered caches.
 */
using System.Collections.Concurrent;
using Concurrency;
using FileSystemDataGateway.Memory;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

public sealed class ChunkMemoryCache : IChunkMemoryCache, IDisposable
{
    private readonly ChunkConfig _chunkConfig;
    private readonly ILogger<ChunkMemoryCache> _logger;
    private readonly IInMemoryChunkFactory _memoryChunkFactory;
    private readonly IChunkMemoryCacheOrchestrator _orchestrator;
    private readonly ConcurrentDictionary<ChunkKey, CacheEntry> _cache = new();
    private readonly ThreadSafeFlag _isDisposed = new();
    /// <summary>
    /// The semaphore comes from the injected ChunkMemoryCacheReadSemaphore, so caches given the
    /// same instance draw from one pool of slots.
    /// </summary>
    private readonly SemaphoreSlim _readSemaphore;

    public ChunkMemoryCache(
        IChunkMemoryCacheOrchestrator orchestrator,
        ChunkConfig chunkConfig,
        ILogger<ChunkMemoryCache> logger,
        ChunkMemoryCacheReadSemaphore readSemaphore,
        IInMemoryChunkFactory memoryChunkFactory)
    {
        _orchestrator = orchestrator;
        _chunkConfig = chunkConfig;
        _logger = logger;
        _readSemaphore = readSemaphore.Value;
        _memoryChunkFactory = memoryChunkFactory;
        orchestrator.Register(this);
    }

    public int Count => _cache.Count;
    public ICollection<CacheEntry> Entries => _cache.Values;

    /// <summary>
    /// Returns the number of slots which are currently available for new memory allocation
    /// </summary>
    public int AvailableSlotCount => _readSemaphore.CurrentCount;

    public void Dispose()
    {
        // Prevent multi disposals
        if (!_isDisposed.TrySet())
        {
            return;
        }
        
        _orchestrator.Unregister(this);
        Clear();
    }

    public async Task<InMemoryChunk> GetOrAddAsync(ChunkKey key, Func<InMemoryChunk, Task> fillChunk)
    {
        // A stored entry whose chunk yields no reference falls through, and a fresh chunk is
        // built.
        if (_cache.TryGetValue(key, out var value) && value.Content.TryGetReference(out var result))
        {
            return result;
        }

        var slot = await _readSemaphore.AcquireSlotAsync();
        InMemoryChunk? chunk = null;
        try
        {
            chunk = await _memoryChunkFactory.CreateAsync(key, _chunkConfig.MaxByteSize, Clear);
            await fillChunk(chunk);
        }
        catch
        {
            // chunk is still null if memory allocation fails
            chunk?.Dispose();
            // The slot is released on any failure, so a failed allocation or fill does not
            // permanently shrink the available slot count.
            slot.Dispose();
            throw;
        }

        var entry = new CacheEntry
        {
            Content = chunk,
            CreatedAt = DateTimeOffset.Now,
            Slot = slot,
        };

        // The reference is taken before the add attempt. If another caller stored the same key
        // first, this entry's chunk and slot are released, and the caller still receives the
        // reference taken here.
        var resultChunk = chunk.GetReference();
        if (!_cache.TryAdd(key, entry))
        {
            entry.Content.Dispose();
            entry.Slot.Dispose();
        }

        return resultChunk;
    }

    public bool ContainsChunk(ChunkKey key)
    {
        return _cache.ContainsKey(key);
    }

    public void Clear()
    {
        // ToArray takes a snapshot, so entries can be removed while iterating.
        foreach (var kvp in _cache.ToArray())
        {
            TryRemoveEntryFromCache(kvp);
        }
    }

    public bool TryRemoveEntryFromCache(KeyValuePair<ChunkKey, CacheEntry> kvp)
    {
        // An entry may have been moved to its key without part info by CompleteAssetFlush, so
        // removal tries both keys. Both attempts also match the value, so a different entry under
        // the same key is left in place.
        if (!_cache.TryRemove(kvp) && !_cache.TryRemove(KeyValuePair.Create(kvp.Key.WithoutPartInfo(), kvp.Value))) return false;
        kvp.Value.Content.Dispose();
        kvp.Value.Slot.Dispose();
        return true;
    }

    public long CurrentUsage()
    {
        // Usage is the summed capacity of a snapshot of entries, not the number of bytes actually
        // filled.
        return _cache
            .ToArray()
            .Select(it => it.Value.Content.Capacity)
            .Sum();
    }

    /// <summary>
    /// Moves an entry from its part-specific key to the same key without part info, keeping the
    /// same chunk and slot. If the part-less key is already taken, the part-specific entry is
    /// removed and disposed instead.
    /// </summary>
    public void CompleteAssetFlush(ChunkKey chunkKey)
    {
        // If the chunk has no part id, nothing is needed right now
        if (chunkKey.PartId is null || !_cache.TryGetValue(chunkKey, out var value))
        {
            return;
        }

        var withoutPartInfo = chunkKey.WithoutPartInfo();

        if (_cache.TryAdd(withoutPartInfo, value))
            _cache.TryRemove(new KeyValuePair<ChunkKey, CacheEntry>(chunkKey, value));
        else
            TryRemoveEntryFromCache(new KeyValuePair<ChunkKey, CacheEntry>(chunkKey, value));
    }
}
