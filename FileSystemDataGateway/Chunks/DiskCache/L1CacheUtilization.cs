/*
 * Keeps a running tally of disk cache bytes, split into pre-cache, on-demand and flush portions,
 * and uses it to judge whether each portion is full. A concurrent map from chunk key to size
 * records which read-cache chunks are on disk. Adding or removing an entry puts its size into the
 * pre-cache or on-demand counter, chosen by whether any drive's pre-cache reservations hold that
 * key at that moment. Reservation observers move a memoized chunk's bytes between those two
 * counters when a reservation appears or goes away. SynchronizeUsage reconciles the map with a
 * scan of the disk, while flush bytes are counted separately and only by size.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Concurrency;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.PreCache;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks.DiskCache;

public class L1CacheUtilization : IL1CacheUtilization
{
    /// <summary>
    /// Pre-cache may use up to 80% of the effective maximum from TryGetMaxCacheSizeBytes, and
    /// pre-cache plus flush cache together may use up to 95%.
    /// </summary>
    public const double MaxPreCacheSizePercent = 0.8;
    public const double MaxCombinedPrePlusFlushCacheSizePercent = 0.95;

    /// <summary>
    /// Holds the size recorded when each read-cache chunk was added. Membership here is what counts
    /// a chunk as on disk, so each key adds its bytes only once.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, long> _memoizedFileSizeForChunkKey = new();
    private readonly IL1CacheConfigProvider _cacheConfigProvider;
    private readonly IVolumeInfoSupport _volumeInfoSupport;
    private readonly IDriveRepository _driveRepository;
    private readonly ILogger<L1CacheUtilization> _logger;
    private readonly ThreadSafeCounter _currentPreCacheUsageBytes = new(0);
    private readonly ThreadSafeCounter _currentOnDemandCacheUsageBytes = new(0);
    private readonly ThreadSafeCounter _flushCacheUsageBytes = new(0);

    public L1CacheUtilization(
        IL1CacheConfigProvider cacheConfigProvider,
        IVolumeInfoSupport volumeInfoSupport,
        IDriveRepository driveRepository,
        ILogger<L1CacheUtilization> logger)
    {
        _logger = logger;
        _cacheConfigProvider = cacheConfigProvider;
        _volumeInfoSupport = volumeInfoSupport;
        _driveRepository = driveRepository;
    }

    public long CurrentFlushCacheUsageBytes()
    {
        return _flushCacheUsageBytes.Get();
    }

    /// <summary>
    /// The flush cache has no cap of its own; it is limited only through the combined pre-cache
    /// plus flush limit.
    /// </summary>
    public bool IsFlushCacheFull()
    {
        return IsCombinedPreAndFlushCacheAtMaxSize();
    }

    public bool IsPreCacheFull()
    {
        return IsPreCacheAtMaxSize() || IsCombinedPreAndFlushCacheAtMaxSize();
    }

    public bool IsCombinedPreAndFlushCacheAtMaxSize()
    {
        // Without a known maximum the cache is reported full, so nothing counts as having room
        // while the limit cannot be computed.
        if (!TryGetMaxCacheSizeBytes(out var maxCacheSize))
            return true;
        // Example: a maximum of 72 GB gives a 68.4 GB threshold, which is reached with 40 GB of
        // pre-cache plus 30 GB of flush; on-demand bytes do not count here.
        var maxCombinedCacheSize = MaxCombinedPrePlusFlushCacheSizePercent * maxCacheSize.Value;
        var currentPreCacheSizeBytes = CurrentPreCacheUsageBytes();
        var currentFlushCacheSizeBytes = CurrentFlushCacheUsageBytes();
        var memoizedPreCacheAndWriteCacheSizeBytes = currentPreCacheSizeBytes + currentFlushCacheSizeBytes;
        return memoizedPreCacheAndWriteCacheSizeBytes >= maxCombinedCacheSize;
    }

    private bool IsPreCacheAtMaxSize()
    {
        if (!TryGetMaxCacheSizeBytes(out var maxCacheSize))
            return true;
        var maxPreCacheSize = MaxPreCacheSizePercent * maxCacheSize.Value;
        var currentPreCacheSizeBytes = CurrentPreCacheUsageBytes();
        return currentPreCacheSizeBytes >= maxPreCacheSize;
    }

    public bool TryGetMaxCacheSizeBytes([NotNullWhen(true)] out long? result)
    {
        // With no configured maximum there is no result, and both size checks then report full.
        if (!_cacheConfigProvider.TryGetOrCreateMaxDiskUsageBytes(out var maxCacheSizeBytes))
        {
            result = null;
            return false;
        }

        if (_volumeInfoSupport.TryGetFreeSpace(_cacheConfigProvider.DiskCacheDataLocation, out var freeSpaceBytes))
        {
            _logger.LogTrace("FreeSpace (bytes): {FreeSpaceBytes}", freeSpaceBytes);
            // The space the cache could reach is what it holds now plus what is still free; flush
            // bytes are not part of this sum.
            var totalOnDiskSpaceBytes = CurrentOnDemandUsageBytes() + CurrentPreCacheUsageBytes() + freeSpaceBytes.Value;
            var maxSafeUsage = (long)(0.9 * totalOnDiskSpaceBytes);
            // Example: configured 100 GB, on-demand 10 GB, pre-cache 20 GB and 50 GB free give 0.9
            // × 80 = 72 GB, which is below 100, so 72 GB is returned.
            var safelyMaxCacheSize = Math.Min(maxCacheSizeBytes.Value, maxSafeUsage);
            result = safelyMaxCacheSize;
            return true;
        }

        // If free space cannot be read, the configured maximum is used without the free-space cap.
        var configuredMaxCacheSize = maxCacheSizeBytes.Value;
        result = configuredMaxCacheSize;
        return true;
    }

    public long CurrentOnDemandUsageBytes()
    {
        return _currentOnDemandCacheUsageBytes.Get();
    }

    public long CurrentPreCacheUsageBytes()
    {
        return _currentPreCacheUsageBytes.Get();
    }

    public long CurrentOnDemandAndPreCacheUsageBytes()
    {
        return CurrentOnDemandUsageBytes() + CurrentPreCacheUsageBytes();
    }

    /// <summary>
    /// Reports what share of the chunks reserved for a path, across all drives, is already on disk.
    /// It fails as soon as any drive has no resolution state or chunk list for the path. With no
    /// drives at all it succeeds with completion true and 100%.
    /// </summary>
    public bool TryGetPreCachePercentOnDisk(
        string path,
        [NotNullWhen(true)] out bool? isResolutionComplete,
        [NotNullWhen(true)] out double? percentOnDisk)
    {
        isResolutionComplete = null;
        percentOnDisk = null;

        var drives = _driveRepository.GetAllDrives();
        var resolutionCompleted = true;
        long totalCachedChunkKeyCount = 0;
        long totalReservedChunkKeys = 0;

        foreach (var drive in drives)
        {
            if (!drive.L1PreCacheChunkReservations.TryGetIsChunkResolutionComplete(path, out var resolution))
            {
                return false;
            }

            // One drive that is still resolving makes the whole path incomplete.
            resolutionCompleted &= resolution.Value;

            if (!drive.L1PreCacheChunkReservations.TryGetChunkKeys(path, out var reservedChunkKeys))
            {
                return false;
            }

            // A reserved key counts as cached only once it is in the memoized size map, that is,
            // after TryRecordReadCacheAdded has recorded it.
            var cachedChunkKeyCount =
                reservedChunkKeys.Count(chunkKey => _memoizedFileSizeForChunkKey.ContainsKey(chunkKey));

            totalCachedChunkKeyCount += cachedChunkKeyCount;
            totalReservedChunkKeys += reservedChunkKeys.Count;
        }

        var percent = CalculatePercentOnDisk(resolutionCompleted, totalCachedChunkKeyCount, totalReservedChunkKeys);
        percentOnDisk = percent;
        isResolutionComplete = resolutionCompleted;

        return true;
    }

    private static double CalculatePercentOnDisk(bool resolutionCompleted, long totalCachedChunkKeyCount,
        long totalReservedChunkKeys)
    {
        // Incomplete resolution reports 0 regardless of how many chunks are already cached.
        if (!resolutionCompleted)
        {
            return 0;
        }

        // Nothing reserved counts as fully on disk, which also keeps the division below from
        // dividing by zero.
        if (totalReservedChunkKeys == 0)
        {
            return 1;
        }

        // Example: 3 cached out of 4 reserved keys gives 0.75.
        return totalCachedChunkKeyCount / (double)totalReservedChunkKeys;
    }

    /// <summary>
    ///     Adds the file size to Current PreCache or Current OnDemand
    /// </summary>
    public bool TryRecordReadCacheAdded(ChunkKey chunkKey, long sizeInBytes)
    {
        // TryAdd fails for a key already recorded, so a repeated add returns false and leaves the
        // counters unchanged.
        if (_memoizedFileSizeForChunkKey.TryAdd(chunkKey, sizeInBytes))
        {
            // The counter is chosen by the reservations at this moment; if they change later, the
            // observers from RegisterReservationObservers move the bytes.
            var isInPreCache = _driveRepository.GetAllDrives()
                .Any(drive => drive.L1PreCacheChunkReservations.Contains(chunkKey));

            if (isInPreCache)
            {
                _currentPreCacheUsageBytes.Add(sizeInBytes);
            }
            else
            {
                _currentOnDemandCacheUsageBytes.Add(sizeInBytes);
            }

            return true;
        }

        return false;
    }

    public bool TryRecordReadCacheRemoved(ChunkKey chunkKey)
    {
        // The size subtracted is the one stored on add, not a fresh size. A removal therefore
        // exactly undoes its add when the reservation state is unchanged or was tracked by the
        // observers.
        if (_memoizedFileSizeForChunkKey.TryRemove(chunkKey, out var sizeInBytes))
        {
            var isInPreCache = _driveRepository.GetAllDrives()
                .Any(drive => drive.L1PreCacheChunkReservations.Contains(chunkKey));

            if (isInPreCache)
            {
                _currentPreCacheUsageBytes.Subtract(sizeInBytes);
            }
            else
            {
                _currentOnDemandCacheUsageBytes.Subtract(sizeInBytes);
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reconciles the map with a disk scan that maps each chunk key to its size. Stale keys are
    /// removed first, then every scanned chunk is added; keys already recorded keep their earlier
    /// size, because TryRecordReadCacheAdded ignores them.
    /// </summary>
    public void SynchronizeUsage(Dictionary<ChunkKey, long> chunksOnDisk)
    {
        // Delete any untracked chunks in memoized
        foreach (var entry in _memoizedFileSizeForChunkKey.Keys)
        {
            // Keys of a ConcurrentDictionary is a snapshot copy, so removing entries while looping
            // over it is allowed.
            if (!chunksOnDisk.ContainsKey(entry))
            {
                TryRecordReadCacheRemoved(entry);
            }
        }

        // Add any untracked chunks from chunks on disk
        foreach (var chunkOnDisk in chunksOnDisk)
        {
            TryRecordReadCacheAdded(chunkOnDisk.Key, chunkOnDisk.Value);
        }
    }

    /// <summary>
    /// Hooks this instance to a drive's reservations so the pre-cache and on-demand counters follow
    /// reservation changes for chunks already on disk.
    /// </summary>
    public void RegisterReservationObservers(IL1PreCacheChunkReservations chunkReservations)
    {
        chunkReservations.OnReservationAdded(SwapChunkUsageToPreCache);
        chunkReservations.OnReservationRemoved(SwapChunkUsageToOnDemand);
    }

    private void SwapChunkUsageToPreCache(ChunkKey chunkKey)
    {
        // Chunks not yet on disk have no bytes to move; their counter is picked when they are
        // added.
        if (_memoizedFileSizeForChunkKey.TryGetValue(chunkKey, out var sizeInBytes))
        {
            _currentOnDemandCacheUsageBytes.Subtract(sizeInBytes);
            _currentPreCacheUsageBytes.Add(sizeInBytes);
        }
    }

    private void SwapChunkUsageToOnDemand(ChunkKey chunkKey)
    {
        if (_memoizedFileSizeForChunkKey.TryGetValue(chunkKey, out var sizeInBytes))
        {
            _currentOnDemandCacheUsageBytes.Add(sizeInBytes);
            _currentPreCacheUsageBytes.Subtract(sizeInBytes);
        }
    }

    /// <summary>
    /// Adds to the flush counter unconditionally and refreshes the in-use flag on the config
    /// provider.
    /// </summary>
    public void TryRecordFlushCacheAdded(long sizeInBytes)
    {
        _flushCacheUsageBytes.Add(sizeInBytes);
        UpdateFlushCacheInUse();
    }

    public void TryRecordFlushCacheRemoved(long sizeInBytes)
    {
        _flushCacheUsageBytes.Subtract(sizeInBytes);
        UpdateFlushCacheInUse();
    }

    public bool ContainsMemoizedChunkKey(ChunkKey chunkKey)
    {
        return _memoizedFileSizeForChunkKey.ContainsKey(chunkKey);
    }

    /// <summary>
    /// Synchronized takes a lock on this instance, so concurrent updates run one at a time. The
    /// flag is true exactly when the flush counter read inside the lock is above zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void UpdateFlushCacheInUse()
    {
        _cacheConfigProvider.SetFlushCacheInUse(_flushCacheUsageBytes.Get() > 0);
    }
}
