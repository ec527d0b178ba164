/*
 * Represents a chunk whose encrypted content sits in the disk cache and loads it into an
 * InMemoryChunk on request. Reading goes through a delegate supplied at construction, which passes
 * the cached data as a stream to a consumer. The consumer here decrypts that stream into the
 * target chunk using the key's encryption key. A cancellation token tied to the flush cache entry
 * lets the owner invalidate the chunk so that later reads fail.
 */
using Concurrency;
using FileSystemDataGateway.Memory;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks.DiskCache;

public sealed class OnDiskChunk : IChunk, IDisposable
{
    private readonly EncryptableChunkKey _encryptableKey;
    private readonly TryReadFromCacheToStreamConsumerAsync _tryReadFromCacheToStreamConsumerAsync;
    /// <summary>
    /// Cancelled by its owner once the backing flush cache entry is invalid; it is checked before
    /// every read.
    /// </summary>
    private readonly CancellationToken _flushCacheEntryIsValidToken;
    private readonly ILogger _logger;
    private readonly ThreadSafeFlag _isDisposed = new();
    public bool IsDisposed => _isDisposed.Value;

    public int Length { get; }

    public string ClientId { get; }

    /// <summary>
    /// Returns false when the cached content could not be delivered, and
    /// ReadFromCacheToStreamConsumerAsync turns that into an exception.
    /// </summary>
    public delegate Task<bool> TryReadFromCacheToStreamConsumerAsync(
        EncryptableChunkKey chunkKey,
        Func<Stream, Task> streamConsumer,
        string clientId);

    public OnDiskChunk(
        EncryptableChunkKey chunkKey,
        string clientId,
        TryReadFromCacheToStreamConsumerAsync tryReadFromCacheToStreamConsumerAsync,
        int length,
        CancellationToken flushCacheEntryIsValidToken,
        ILogger logger)
    {
        Length = length;
        ClientId = clientId;
        _logger = logger;
        _encryptableKey = chunkKey;
        _tryReadFromCacheToStreamConsumerAsync = tryReadFromCacheToStreamConsumerAsync;
        _flushCacheEntryIsValidToken = flushCacheEntryIsValidToken;
    }

    public void Dispose()
    {
    }

    public ChunkKey Key => _encryptableKey.Key;

    public async Task ReadIntoMemoryAsync(InMemoryChunk chunk, CancellationToken token = default)
    {
        // The whole stream length is passed as the encrypted size, and the int cast requires the
        // stream to be shorter than int.MaxValue bytes.
        await ReadFromCacheToStreamConsumerAsync(
            encryptedDiskCacheStream => chunk.PopulateFromEncryptedStreamAsync(
                    encryptedDiskCacheStream,
                    (int) encryptedDiskCacheStream.Length,
                    _encryptableKey.EncryptionKey,
                    token: token),
            token);
    }

    private async ValueTask ReadFromCacheToStreamConsumerAsync(
        Func<Stream, Task> streamConsumer,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        cancellationToken.ThrowIfCancellationRequested();

        // This is checked after the caller's token, so a caller cancellation surfaces as
        // OperationCanceledException rather than as an invalid entry.
        if (_flushCacheEntryIsValidToken.IsCancellationRequested)
        {
            throw new Exception($"Chunk {Key} failed to read because write cache entry is no longer valid");
        }

        var wasSuccessfullyRead =
            await _tryReadFromCacheToStreamConsumerAsync(_encryptableKey, streamConsumer, ClientId);
        if (!wasSuccessfullyRead)
        {
            throw new Exception($"Chunk {Key} failed to read content from disk cache");
        }
    }
}
