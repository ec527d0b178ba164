/*
 * Contract for tracking chunks written to disk: a chunk is registered, then marked on disk or
 * cancelled, and callers can await sets of keys.
 */
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks.DiskCache;

public interface IChunkOnDiskTracker : IDisposable
{
    ChunkKey Register(ChunkKey chunkKey);
    void MarkOnDisk(ChunkKey chunkKey);
    void Cancel(ChunkKey chunkKey);
    void RecordFileNodesComplete(IReadOnlyCollection<IFileNodeIdentity> identities);
    Task WaitForAllAsync(IReadOnlyCollection<ChunkKey> chunkKeys, CancellationToken token);
}
