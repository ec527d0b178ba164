/*
 * Represents a chunk that has only a key and a length and holds no data. Disposing it only sets a
 * thread-safe flag, which IsDisposed reports.
 */
using Concurrency;
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Memory;

public sealed class RemoteOnlyChunk : IChunk
{
    private readonly ThreadSafeFlag _isDisposed;

    public RemoteOnlyChunk(ChunkKey key, int length)
    {
        Key = key;
        Length = length;
        _isDisposed = new ThreadSafeFlag();
    }

    public ChunkKey Key { get; }
    public int Length { get; }
    public bool IsDisposed => _isDisposed.Value;

    public void Dispose()
    {
        _isDisposed.TrySet();
        
    }
}
