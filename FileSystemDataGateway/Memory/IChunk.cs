/*
 * A disposable chunk exposing its key, length and disposal state.
 */
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Memory;

public interface IChunk : IDisposable
{
    public int Length { get; }

    public ChunkKey Key { get; }

    public bool IsDisposed { get; }
}
