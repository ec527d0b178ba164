/*
 * Builds an OnDiskChunk for a key and length, backed by the given disk cache.
 */
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks;

public delegate OnDiskChunk OnDiskChunkContentFactoryFunc(
    EncryptableChunkKey chunkKey,
    IL1Cache diskCache,
    int length,
    CancellationToken flushCacheEntryIsValidToken,
    Microsoft.Extensions.Logging.ILogger logger);
