/*
 * Tracks disk cache usage in bytes, split into on-demand, pre-cache and flush-cache shares, and
 * reports whether the pre-cache or flush cache is full. Read-cache adds and removes are keyed by
 * chunk and return a bool. Flush-cache records take only a byte count and return nothing.
 */
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.PreCache;

namespace FileSystemDataGateway.Chunks.DiskCache;

public interface IL1CacheUtilization
{
    long CurrentOnDemandUsageBytes();

    long CurrentPreCacheUsageBytes();

    long CurrentFlushCacheUsageBytes();

    bool TryGetPreCachePercentOnDisk(
        string path,
        [NotNullWhen(true)] out bool? isResolutionComplete,
        [NotNullWhen(true)] out double? percentOnDisk);

    /// <summary>
    /// Takes a map of chunk keys to their sizes on disk.
    /// </summary>
    void SynchronizeUsage(Dictionary<ChunkKey, long> chunksOnDisk);

    bool TryRecordReadCacheAdded(ChunkKey chunkKey, long sizeInBytes);

    bool TryRecordReadCacheRemoved(ChunkKey chunkKey);

    void TryRecordFlushCacheAdded(long sizeInBytes);

    void TryRecordFlushCacheRemoved(long sizeInBytes);

    bool IsFlushCacheFull();

    bool IsPreCacheFull();

    bool TryGetMaxCacheSizeBytes([NotNullWhen(true)] out long? result);

    long CurrentOnDemandAndPreCacheUsageBytes();

    bool ContainsMemoizedChunkKey(ChunkKey chunkKey);

    void RegisterReservationObservers(IL1PreCacheChunkReservations chunkReservations);
}
