/*
 * Pairs a chunk key to prefetch with whether it targets memory.
 */
namespace FileSystemDataGateway.Chunks.PreFetcher;

public record PrefetchChunk {
    public required ChunkKey Chunk;
    public required bool ToMemory;
}
