/*
 * Wraps one semaphore whose count is the number of full chunks that fit in the read cache limit,
 * for example 4096 MiB / 1 MiB = 4096 slots.
 */
namespace FileSystemDataGateway.Chunks;

public class ChunkMemoryCacheReadSemaphore
{
    public SemaphoreSlim Value { get; }

    public ChunkMemoryCacheReadSemaphore(ChunkMemoryCacheConfig memoryCacheConfig, ChunkConfig chunkConfig)
    {
        var maxSlots = (int)(memoryCacheConfig.MemoryReadCacheMaxSizeInBytes / chunkConfig.MaxByteSize);
        Value = new SemaphoreSlim(maxSlots);
    }
}
