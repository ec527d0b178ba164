/*
 * Receives each file read's offset and length, with its chunk manifest.
 */
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Chunks.PreFetcher;

public interface IChunksPreFetcher
{
    Task RecordFileReadAsync(FileNode source, WritableChunkManifest manifest, ulong offset, ulong length);
}
