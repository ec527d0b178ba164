/*
 * Asynchronously creates an in-memory chunk of a given byte capacity, with optional memory hooks.
 */
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Memory;

public interface IInMemoryChunkFactory
{
    public ValueTask<InMemoryChunk> CreateAsync(
        ChunkKey chunkKey,
        int byteCapacity,
        Action? onOutOfMemory = null,
        IDisposable? onMemoryReleased = null);
}
