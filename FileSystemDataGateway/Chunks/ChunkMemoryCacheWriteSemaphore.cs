/*
 * Wraps the write-cache semaphore, sized to the number of full chunks that fit in the write cache
 * limit, or wraps a semaphore supplied through WithSemaphore.
 */
namespace FileSystemDataGateway.Chunks;

public record ChunkMemoryCacheWriteSemaphore
{
    public SemaphoreSlim Value { get; }

    public ChunkMemoryCacheWriteSemaphore(ChunkMemoryCacheConfig config, ChunkConfig chunkConfig)
    {
        // Integer division drops a partial chunk: a 1024 MiB limit with 3 MiB chunks gives 341
        // slots.
        var slots = (int)(config.MemoryWriteCacheMaxSizeInBytes / chunkConfig.MaxByteSize);
        Value = new SemaphoreSlim(slots);
    }

    private ChunkMemoryCacheWriteSemaphore(SemaphoreSlim semaphoreSlim)
    {
        Value = semaphoreSlim;
    }

    public static ChunkMemoryCacheWriteSemaphore WithSemaphore(SemaphoreSlim semaphoreSlim)
    {
        return new ChunkMemoryCacheWriteSemaphore(semaphoreSlim);
    }
}
