/*
 * Sizes the read and write chunk caches as fractions of the memory the GC reports as available,
 * with a cleanup margin of 50 chunks.
 */
namespace FileSystemDataGateway.Chunks;

public record ChunkMemoryCacheConfig
{
    public long MemoryReadCacheMaxSizeInBytes { get; init; }

    public int MemoryReadCacheChunksRemainingUntilCacheFilledToStartCleanup { get; init; }

    public long MemoryWriteCacheMaxSizeInBytes { get; init; }

    public ChunkMemoryCacheConfig()
    {
        var totalAvailableMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        MemoryReadCacheChunksRemainingUntilCacheFilledToStartCleanup = 50;
        // With 16 GiB available, the read cache gets 4 GiB and the write cache 1 GiB.
        MemoryReadCacheMaxSizeInBytes = totalAvailableMemory / 4;
        MemoryWriteCacheMaxSizeInBytes = totalAvailableMemory / 16;
    }

    public static ChunkMemoryCacheConfig Defaults()
    {
        return new ChunkMemoryCacheConfig();
    }
}
