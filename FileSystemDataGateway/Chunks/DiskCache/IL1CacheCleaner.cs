using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Chunks.DiskCache;

// Exposes API methods for cleaning up L1 cache entries.
// It is meant to be a semi-private API intended to only be used within
// the Chunks project.
public interface IL1CacheCleaner
{
    // Tries to clean up some cache entries to free space in cache.
    // Smallest entries are removed first, until the target consumption is achieved
    // (defaults to actual max cache size) or a reasonable set of files have been scanned through.
    Task<bool> TryCleanUpEntriesAsync(
        // Function to check whether the cache file at the location is reserved.
        // Takes location of the cache file on disk, and its chunk key (may be null)
        Func<FileInfo, ChunkKey, bool> isCacheFileReserved,
        // Function to acquire a write lock for the given chunk key (which may be null),
        // allowing necessary eviction work to be conducted in parallel
        // Takes a chunk key. Returns IDisposable write lock.
        Func<ChunkKey, Task<IDisposable>> acquireWriteLockAsync,
        // If non-null, the byte count to target for cleanup, overridden by
        // the configured max cache size if needed.
        long? usageTargetBytes = null);

    /// <summary>
    ///     Cleans up cache entries like <see cref="TryCleanUpEntriesAsync" /> without reporting a result.
    /// </summary>
    Task CleanUpEntriesAsync(
        Func<FileInfo, ChunkKey, bool> isCacheFileReserved,
        Func<ChunkKey, Task<IDisposable>> acquireWriteLockAsync,
        long? usageTargetBytes = null);

    // Gets all current cache usage in a list of file info.
    // If not yet computed, computes the disk usage of the cache in background.
    List<FileInfo> ComputeCurrentUsage();

    // Gets a task for computing the current usage.
    // If cache usage has not yet been computed, this creates and starts a task for doing so in background.
    Task ComputeCurrentUsageTask { get; }

    // Attempts to parse a chunk key from the given cache location information.
    // May fail if the cache location data is invalid, perhaps because it was created by another application.
    bool TryInferChunkKey(FileInfo file, [NotNullWhen(true)] out ChunkKey? chunkKey);
}
