/*
 * Pairs a cached chunk with its creation time and the semaphore slot it holds.
 */
using FileSystemDataGateway.Memory;

namespace FileSystemDataGateway.Chunks;

public record CacheEntry
{
    public required InMemoryChunk Content { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public required IDisposable Slot { get; init; }
}
