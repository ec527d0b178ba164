using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks.DiskCache;

/// <summary>
/// Disk-backed chunk cache. Flush-cache entries are partitioned per client (see ClientId), while
/// read-cache entries are keyed only by chunk key.
/// </summary>
public interface IL1Cache
{
    /// <summary>
    ///     Stable identity of the client that owns this cache. Used by the flush-cache
    ///     manifest to partition entries per client, since the same logical
    ///     file can be open from multiple processes against the same shared flush cache.
    /// </summary>
    string ClientId { get; }

    /// <summary>
    /// tryGetEncryptionKey may return null for a key, so the implementation must handle a missing
    /// key.
    /// </summary>
    Task FillOrAddAsync(
        ChunkKey chunkKey,
        InMemoryChunk chunk,
        Func<ChunkKey, byte[]?> tryGetEncryptionKey,
        Func<InMemoryChunk, Task> fillContentsFromExternalSource);

    bool ContainsChunkKey(ChunkKey chunkKey);
    
    /// <summary>
    /// clientId is optional and defaults to null, unlike the flush-cache members below, which
    /// always require one.
    /// </summary>
    Task<bool> TryReadFromCacheToStreamConsumerAsync(
        EncryptableChunkKey encryptableChunkKey,
        Func<Stream, Task> streamConsumer,
        string? clientId = null);

    int FlushCacheEntryCount { get; }

    /// <summary>
    ///     True while a disk-usage computation is in flight.
    /// </summary>
    bool IsComputingUtilization { get; }

    /// <param name="usageTargetBytes">
    ///     Byte count to evict down to; null defers to
    ///     <see cref="IL1CacheUtilization.TryGetMaxCacheSizeBytes" />.
    /// </param>
    Task<bool> TryCleanUpEntriesAsync(long? usageTargetBytes = null);
    
    void TryUpdateHeartbeatOnce();

    /// <summary>
    ///     Offloads a flush-cache chunk to disk, participating in flush-cache slot accounting.
    /// </summary>
    bool TryEnqueueFlushingChunkOffload(
        EncryptableChunkKey encryptableChunkKey,
        InMemoryChunk.GetReferenceFn getContentRef,
        Action<OnDiskChunk> onEntryAdded,
        CancellationToken token);

    /// <summary>
    /// Part flushes are tracked per clientId, so one chunk key can complete separately for each
    /// client. Asset completion takes no client.
    /// </summary>
    void CompletePartFlush(ChunkKey chunkKey, string clientId);

    void CompleteAssetFlush(ChunkKey chunkKey);

    /// <summary>
    /// Takes a read-only collection, so several identities are recorded in one call.
    /// </summary>
    void RecordFileNodesComplete(IReadOnlyCollection<IFileNodeIdentity> identities);

    /// <summary>
    ///     Seeds a flush-cache entry as already on disk from a resumable-upload manifest,
    ///     so its slot accounting and usage reflect the recovery copy.
    /// </summary>
    bool TryRecordFlushCacheChunkAddedForResume(ChunkKey chunkKey, int length, string clientId);

    /// <summary>
    ///     True if a flush-cache entry file exists on disk in the given partition
    ///     (clientId or shared).
    /// </summary>
    bool ContainsFlushCacheEntryOnDisk(ChunkKey chunkKey, string clientId);

    /// <summary>
    ///     True if a read-cache entry file exists on disk for the given key.
    /// </summary>
    bool ContainsReadCacheChunkKeyOnDisk(ChunkKey chunkKey);

    /// <summary>
    ///     Waits until every key's read-cache entry file is on disk. Used by pre-cache to
    ///     confirm already-cached chunks are durable on disk before treating them as complete.
    ///     Does not enqueue any disk write on its own; the caller is responsible for ensuring
    ///     the entries are headed to disk (typically by attaching them to in-flight offload
    ///     promises, which flush eagerly because they have listeners attached).
    /// </summary>
    Task WaitUntilAllChunksOnDiskAsync(
        IReadOnlyCollection<ChunkKey> keys,
        CancellationToken token);
}
