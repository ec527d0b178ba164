namespace FileSystemDataGateway.Chunks;

public record ChunkMemoryCacheConfig
{
    public long MemoryReadCacheMaxSizeInBytes { get; init; }

    public int MemoryReadCacheChunksRemainingUntilCacheFilledToStartCleanup { get; init; }

    public long MemoryWriteCacheMaxSizeInBytes { get; init; }

    public ChunkMemoryCacheConfig()
    {
        var min = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        MemoryReadCacheChunksRemainingUntilCacheFilledToStartCleanup = 50;
        MemoryReadCacheMaxSizeInBytes = min / 4;
        MemoryWriteCacheMaxSizeInBytes = min / 16;
    }

    public static ChunkMemoryCacheConfig Defaults()
    {
        return new ChunkMemoryCacheConfig();
    }
}
