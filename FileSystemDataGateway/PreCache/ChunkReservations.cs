/*
 * Tracks which chunk keys are reserved, grouped by pre-cache path, alongside a flat set of every
 * reserved key, and raises optional callbacks when a key enters or leaves that flat set. A path
 * must be registered with TryAddPath before TryReserve will record keys under it. Release and
 * ReleaseForPreCachePath take a key out of the flat set only when no remaining path still holds
 * it, while ReleaseChunkReservation strips it from every path at once. Disposing runs ReleaseAll
 * and blocks further reservations and handler registration.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Concurrency;
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.PreCache;

public class ChunkReservations : IChunkReservations
{
    /// <summary>
    /// Per-path state: the dictionary serves as a concurrent set of chunk keys (the bool values are
    /// unused), plus a flag recording that chunk resolution for the path has finished.
    /// </summary>
    private record PathCacheEntry
    {
        public ConcurrentDictionary<ChunkKey, bool> ChunkKeys { get; init; } = [];
        public bool IsChunkIdResolutionComplete { get; set; }
    }

    private readonly ThreadSafeFlag _isDisposed = new();
    private Action<ChunkKey>? _onReservationAdded;
    private Action<ChunkKey>? _onReservationRemoved;
    /// <summary>
    /// Union of all paths' keys; a key shared by several paths appears once, so the added and
    /// removed callbacks fire per key, not per path.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, bool> _allReservedChunkKeys = [];
    private readonly ConcurrentDictionary<string, PathCacheEntry> _preCachePathReservations = [];

    public void Dispose()
    {
        // ReleaseAll runs only when TrySet succeeds, so repeated Dispose calls do not raise the
        // removed callbacks again.
        if (_isDisposed.TrySet())
        {
            ReleaseAll();
        }
    }

    public bool Contains(ChunkKey chunkKey)
    {
        return _allReservedChunkKeys.ContainsKey(chunkKey);
    }

    public bool Contains(string preCachePath) => _preCachePathReservations.ContainsKey(preCachePath);

    public bool Contains(string preCachePath, ChunkKey chunkKey)
    {
        return _preCachePathReservations.TryGetValue(preCachePath, out var cacheEntry) && cacheEntry.ChunkKeys.ContainsKey(chunkKey);
    }

    public bool TryReserve(string preCachePath, ChunkKey chunkKey)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        // An unregistered path returns false and leaves the flat set untouched.
        if (_preCachePathReservations.TryGetValue(preCachePath, out var cacheEntry))
        {
            // The added callback fires only when the key is new to the flat set; a second path
            // reserving the same key adds it to that path but raises nothing. The return value
            // reports whether this path gained the key.
            if (_allReservedChunkKeys.TryAdd(chunkKey, true))
                _onReservationAdded?.Invoke(chunkKey);

            return cacheEntry.ChunkKeys.TryAdd(chunkKey, true);
        }

        return false;
    }

    public bool TryAddPath(string preCachePath)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        return _preCachePathReservations.TryAdd(preCachePath, new());
    }

    public bool TryMarkChunkResolutionComplete(string preCachePath)
    {
        // Returns false for an unknown path or one already marked, so only the first caller to
        // mark a path gets true.
        if (!_preCachePathReservations.TryGetValue(preCachePath, out var entry) || entry.IsChunkIdResolutionComplete)
        {
            return false;
        }

        entry.IsChunkIdResolutionComplete = true;
        return true;
    }

    public bool TryGetIsChunkResolutionComplete(string preCachePath, [NotNullWhen(true)] out bool? isChunkResolutionComplete)
    {
        if (!_preCachePathReservations.TryGetValue(preCachePath, out var entry))
        {
            isChunkResolutionComplete = null;
            return false;
        }

        isChunkResolutionComplete = entry.IsChunkIdResolutionComplete;
        return true;
    }

    public bool TryGetChunkKeys(string preCachePath, [NotNullWhen(true)] out ICollection<ChunkKey>? chunkKeys)
    {
        if (!_preCachePathReservations.TryGetValue(preCachePath, out var entry))
        {
            chunkKeys = null;
            return false;
        }

        chunkKeys = entry.ChunkKeys.Keys;
        return true;
    }

    public IEnumerable<string> GetAllReservedPreCachePaths() => _preCachePathReservations.Keys;

    public IEnumerable<ChunkKey> GetAllReservedChunkKeys() => _allReservedChunkKeys.Keys;

    /// <summary>
    /// Linear scan over every path entry; used to decide whether a key is still held elsewhere.
    /// </summary>
    private bool IsReservedInPreCachePathReservations(ChunkKey chunkKey)
    {
        foreach (var remainingEntry in _preCachePathReservations.Values)
        {
            if (remainingEntry.ChunkKeys.ContainsKey(chunkKey))
                return true;
        }

        return false;
    }
    
    public void ReleaseChunkReservation(ChunkKey chunkKey)
    {
        // Unlike Release, this drops the key from every path regardless of who else holds it.
        if (_allReservedChunkKeys.TryRemove(chunkKey, out _))
            _onReservationRemoved?.Invoke(chunkKey);

        foreach (var pathEntry in _preCachePathReservations)
        {
            pathEntry.Value.ChunkKeys.TryRemove(chunkKey, out _);
        }
    }

    public void Release(string preCachePath, ChunkKey chunkKey)
    {
        bool chunkWasReservedForPath = false;

        if (_preCachePathReservations.TryGetValue(preCachePath, out var cacheEntry))
        {
            chunkWasReservedForPath = cacheEntry.ChunkKeys.TryRemove(chunkKey, out _);
        }

        // Example: paths A and B both hold key K; Release(A, K) removes K from A, the scan still
        // finds it in B, so K stays in the flat set and no callback fires.
        if (IsReservedInPreCachePathReservations(chunkKey))
            return;

        _allReservedChunkKeys.TryRemove(chunkKey, out _);

        // The removed callback fires only if this call actually took the key out of the given
        // path.
        if (chunkWasReservedForPath)
            _onReservationRemoved?.Invoke(chunkKey);
    }

    public void ReleaseForPreCachePath(string preCachePath)
    {
        // The path entry is removed before the scan, so the scan sees only the other paths and
        // keeps keys they still share.
        if (_preCachePathReservations.TryRemove(preCachePath, out var cacheEntry))
        {
            foreach (var key in cacheEntry.ChunkKeys.Keys.Where(b => !IsReservedInPreCachePathReservations(b)))
            {
                if (_allReservedChunkKeys.TryRemove(key, out _))
                    _onReservationRemoved?.Invoke(key);
            }
        }
    }

    public void ReleaseAll()
    {
        // Keys are copied before clearing so the callbacks run after both maps are already empty.
        var releasedChunks = _allReservedChunkKeys.Keys.ToList();
        _allReservedChunkKeys.Clear();
        _preCachePathReservations.Clear();
        foreach (var chunk in releasedChunks)
            _onReservationRemoved?.Invoke(chunk);
    }

    public void OnReservationAdded(Action<ChunkKey> onReservationAdded)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        // Each callback can be registered once; a second registration throws.
        if (_onReservationAdded is not null)
            throw new InvalidOperationException("OnReservationAdded may only be called once");

        _onReservationAdded = onReservationAdded;
    }

    public void OnReservationRemoved(Action<ChunkKey> onReservationRemoved)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        if (_onReservationRemoved is not null)
            throw new InvalidOperationException("OnReservationRemoved may only be called once");

        _onReservationRemoved = onReservationRemoved;
    }
}
