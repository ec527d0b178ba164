/*
 * Declares a registry of pre-cache paths, the ChunkKey reservations held under each path, and a
 * per-path flag for completed chunk resolution. Chunk keys can be reserved, queried and released
 * per path or across all paths, and callers can register callbacks that receive a ChunkKey.
 */
#nullable enable
using FileSystemDataGateway.Chunks;
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.PreCache;

public interface IChunkReservations
{
    bool TryAddPath(string preCachePath);
    bool TryReserve(string preCachePath, ChunkKey chunkKey);
    bool Contains(ChunkKey chunkKey);
    bool Contains(string preCachePath);
    bool Contains(string preCachePath, ChunkKey chunkKey);
    void Release(string preCachePath, ChunkKey chunkKey);
    void ReleaseAll();
    void ReleaseChunkReservation(ChunkKey chunkKey);
    void ReleaseForPreCachePath(string preCachePath);
    void OnReservationAdded(Action<ChunkKey> onReservationAdded);
    void OnReservationRemoved(Action<ChunkKey> onReservationRemoved);
    bool TryMarkChunkResolutionComplete(string preCachePath);
    /// <summary>
    /// Because of NotNullWhen(true), a true return means the nullable bool is set; on false it may
    /// be null.
    /// </summary>
    bool TryGetIsChunkResolutionComplete(string preCachePath, [NotNullWhen(true)] out bool? isChunkResolutionComplete);
    /// <summary>
    /// The same rule holds here: the collection is non-null only when the call returns true.
    /// </summary>
    bool TryGetChunkKeys(string preCachePath, [NotNullWhen(true)] out ICollection<ChunkKey>? chunkKeys);
    IEnumerable<string> GetAllReservedPreCachePaths();
    IEnumerable<ChunkKey> GetAllReservedChunkKeys();
}
