/*
 * Declares the contracts of the chunk layer. These cover reading chunks remotely or into the L1
 * disk cache, holding parts being written in memory, and queuing and flushing completed parts.
 * They also cover finishing multipart uploads, fetching part URLs, writing into parts, and memory
 * caches registered with an orchestrator. Try methods marked NotNullWhen(true) hand back a
 * non-null out value only when they return true.
 */
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.PreCache;
using FileSystemSupport;
using FrameApi;
using FrameApi.Client;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.Chunks;

/// <summary>
/// Produces the in-memory chunk for a key; CreateAsync takes one alongside the existing chunk keys
/// of the part it builds.
/// </summary>
public delegate Task<InMemoryChunk> ChunkReader(ChunkKey key);

public interface IChunkedAssetReader
{
    Task<Stream> ReadAsync(ChunkKey key);
}

public interface IChunkReaderRepository
{
    int InFlightRequestCount { get; }

    Task<InMemoryChunk> GetChunkAsync(ChunkKey key);
    /// <summary>
    /// The monitor is optional on these read paths, whereas
    /// IFlushablePartRepository.ReadChunkToL1DiskCacheAsync requires one.
    /// </summary>
    ValueTask ReadAsync(ChunkReadRequest readRequest, ITimedRequestMonitor? timedRequestMonitor = null);
    Task<bool> TryReadChunkToL1DiskCacheAsync(ChunkKey chunkKey, ITimedRequestMonitor? timedRequestMonitor = null);
}

public interface IWritablePartRepository : IAsyncDisposable
{
    int Count { get; }
    int AvailableMemorySlots { get; }
    bool TryGetChunk(ChunkKey chunkKey, [NotNullWhen(true)] out InMemoryChunk? chunk);
    bool TryGetPart(string partId, [NotNullWhen(true)] out WritablePart? part);
    bool TryRemove(UploadingFile fileNodeIdentity);
    /// <summary>
    /// The result is nullable, so callers must handle null for a given part id.
    /// </summary>
    int[]? TryGetPartChunkLengths(string partId);
    Task<WritablePart> CreateAsync(
        IHardFileHandle fileHandle,
        PartKey key,
        ChunkKey[] existingChunkKeys,
        ChunkReader chunkReader);

    bool ContainsChunkKey(ChunkKey chunkKey);
}

public interface IFlushablePartRepository : IDisposable
{
    int PartCount { get; }
    int PersistParallelism { get; }
    /// <summary>
    /// Parts enter from a WritablePart, as an empty part with a given content length, or resumed
    /// from lists of OnDiskChunk or RemoteOnlyChunk.
    /// </summary>
    Task AddAsync(WritablePart writablePart);
    Task<FlushablePart> AddEmptyPartAsync(PartKey partKey, int contentLength);
    Task<InMemoryChunk?> TryGetChunkAsync(ChunkKey chunkKey, ITimedRequestMonitor? timedRequestMonitor = null);
    bool ContainsChunkKey(ChunkKey chunkKey);
    Task ReadChunkToL1DiskCacheAsync(ChunkKey chunkKey, ITimedRequestMonitor timedRequestMonitor);
    bool TryGetPart(string partId, [NotNullWhen(true)] out FlushablePart? part);
    bool TryCleanupPartIfFailed(UploadingFile fileNodeIdentity);
    /// <summary>
    /// Takes the uploaded asset id together with its manifest.
    /// </summary>
    void RekeyPartsAfterAssetUploadComplete(string uploadedAssetId,
        WritableChunkManifest manifest);
    long TotalPendingBytes { get; }
    int PersistQueueCount { get; }
    long PriorityQueueCount { get; }
    int[]? TryGetPartChunkLengths(string partId);
    Task ResumePartAsync(PartKey partKey, string partId, IReadOnlyList<OnDiskChunk> chunks, int contentLength);
    void ResumeAlreadyUploadedPart(PartKey partKey, string partId, int contentLength, IReadOnlyList<RemoteOnlyChunk> chunks);
}

/// <summary>
/// Contravariant in T, so a handler for a base type can be used where a handler for a derived type
/// is expected.
/// </summary>
public delegate Task FlushablePartQueueHandler<in T>(T item);

public interface IPriorityQueue : IAsyncDisposable
{
    long PartCount { get; }
    void Enqueue(FlushablePart part);
    FlushablePart TryDequeue();
}

public interface IMultipartUploadCompleter : IDisposable
{
    /// <summary>
    /// Takes the file size as ulong and the last-modified time, and yields the resulting asset.
    /// </summary>
    Task<FrameAsset> CompleteMultipartUploadAsync(
        AssetUploadDetails assetUploadDetails,
        WritableChunkManifest manifest,
        ulong fileSize,
        UploadingFile fileNodeIdentity,
        DateTimeOffset lastModifiedAt);
}

public interface IMultipartUploadUrlRepository : IDisposable
{
    /// <summary>
    /// totalParts is optional; GetCopyPartBatchAsync takes a list of copy specs and returns one
    /// batch of parts.
    /// </summary>
    Task<CreateUrlBatchResponse.PartWithUrls> GetPartWithUrlsAsync(string assetId, int partNumber, int? totalParts = null);
    Task<IReadOnlyList<CreateUrlBatchResponse.Part>> GetCopyPartBatchAsync(
        string assetId,
        IReadOnlyList<CopyPartSpec> specs);
    int RequestChannelCount { get; }
}

public interface IPartWriter
{
    /// <summary>
    /// Offsets and length are int here, while IFileWriter works with ulong offsets at the file
    /// level.
    /// </summary>
    Task<WriteResult> WriteAsync(
        IHardFileHandle fileHandle,
        PartKey partKey,
        WritableChunkManifest existingManifest,
        string? existingPartId,
        CancellablePointer cancellablePointer,
        int sourceOffset,
        int destinationOffset,
        int length);

    Task<WriteResult> TruncateAsync(
        IHardFileHandle fileHandle,
        PartKey partKey,
        WritableChunkManifest existingManifest,
        string? existingPartId,
        int size);
    Task<WriteResult> CreateNewPartWithPaddingAsync(
        WritableChunkManifest existingManifest,
        PartKey partKey,
        string? existingPartId,
        int newSize);
}

public interface IChunkMemoryCacheOrchestrator : IAsyncDisposable
{
    void Register(IChunkMemoryCache cache);
    void Unregister(IChunkMemoryCache cache);
}

public interface IChunkMemoryCache
{
    int Count { get; }
    ICollection<CacheEntry> Entries { get; }
    /// <summary>
    /// fillChunk receives the chunk to populate, in the same way that
    /// OnDiskChunk.ReadIntoMemoryAsync takes an InMemoryChunk to fill.
    /// </summary>
    Task<InMemoryChunk> GetOrAddAsync(
        ChunkKey key,
        Func<InMemoryChunk, Task> fillChunk);
    bool ContainsChunk(ChunkKey key);
    /// <summary>
    /// Takes the full key and entry pair, not only the key.
    /// </summary>
    bool TryRemoveEntryFromCache(KeyValuePair<ChunkKey, CacheEntry> kvp);

    void CompleteAssetFlush(ChunkKey chunkKey);
}
