using System.Diagnostics.CodeAnalysis;
using DiskSupport;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.Chunks.DiskCache;

/// Encapsulates the logic for synchronizing and cleaning up the disk cache.
public class L1CacheCleaner : IL1CacheCleaner
{
    /// <summary>
    /// Completes once a scan finishes, even if that scan threw. A later scan swaps in a fresh
    /// source, so callers holding an earlier task will not see later scans.
    /// </summary>
    public Task ComputeCurrentUsageTask => _computeCurrentUsageTaskCompletionSource.Task;

    /// <summary>
    /// Continuations run asynchronously, so waiters are not resumed inline on the scanning thread
    /// inside the finally block below.
    /// </summary>
    private TaskCompletionSource _computeCurrentUsageTaskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly IDiskOperations _diskOperations;

    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepository;
    private readonly ILogger<IL1CacheCleaner> _logger;

    private readonly IL1CacheUtilization _l1CacheUtilization;
    private readonly IL1CacheConfigProvider _l1CacheConfigProvider;
    private readonly long _cleanupTargetBufferSizeBytes;

    public L1CacheCleaner(
        IL1CacheUtilization l1CacheUtilization,
        IL1CacheConfigProvider l1CacheConfigProvider,
        IDiskOperations diskOperations,
        IFileNodeIdentityRepository fileNodeIdentityRepository,
        ILogger<IL1CacheCleaner> logger,
        long? cleanupTargetBufferSizeBytes = null
    )
    {
        _logger = logger;
        _l1CacheUtilization = l1CacheUtilization;
        _l1CacheConfigProvider = l1CacheConfigProvider;
        _diskOperations = diskOperations;
        _fileNodeIdentityRepository = fileNodeIdentityRepository;
        // Falls back to a 1 GB buffer when none is supplied.
        _cleanupTargetBufferSizeBytes = cleanupTargetBufferSizeBytes ?? GetCleanupTargetBufferSizeBytes();
    }

    /// Recursively scans the disk cache directory, collects a <see cref="FileInfo"/> for each cache file,
    /// and updates the current usage state with detected files.
    public List<FileInfo> ComputeCurrentUsage()
    {
        try
        {
            _logger.LogDebug("Starting cache scan");
            // Running a new scan after the old one has completed; create a fresh TCS.
            if (ComputeCurrentUsageTask.IsCompleted)
            {
                _computeCurrentUsageTaskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            var dirPath = _l1CacheConfigProvider.DiskCacheDataLocation;
            List<FileInfo> filesList = GetCacheFiles(dirPath).ToList();
            Dictionary<ChunkKey, long> chunkKeysAndSizes = ToChunkKeysAndSizes(filesList);

            _l1CacheUtilization.SynchronizeUsage(chunkKeysAndSizes);

            _logger.LogDebug(
                "Finished cache scan. Current usage: On-demand (bytes): {}; Pre-cache (bytes): {}, Files: {}, Chunks On Disk: {}",
                _l1CacheUtilization.CurrentOnDemandUsageBytes(), _l1CacheUtilization.CurrentPreCacheUsageBytes(), filesList.Count, chunkKeysAndSizes.Count
            );

            return filesList;
        }
        finally
        {
            // Set in finally so waiters are released even when the scan or usage sync throws.
            // TrySetResult also tolerates a source that is already completed.
            _computeCurrentUsageTaskCompletionSource.TrySetResult();
        }
    }

    /// Cleans up newly eligble cache files if the current cache usage exceeds the given usage target
    /// or reaches the cleanup trigger threshold.
    /// Calling this function after saving new cache files to disk will ensure cache usage remains within the configured eviction threshold.
    public async Task<bool> TryCleanUpEntriesAsync(
        Func<FileInfo, ChunkKey, bool> shouldNotBeCleaned,
        Func<ChunkKey, Task<IDisposable>> acquireWriteLockAsync,
        long? usageTargetBytes = null
    )
    {
        // A null target never satisfies the comparison in NeedsCleanup, so only the trigger
        // threshold decides.
        if (!NeedsCleanup(usageTargetBytes))
        {
            return false;
        }
        await CleanUpEntriesAsync(shouldNotBeCleaned, acquireWriteLockAsync, usageTargetBytes);
        return true;
    }

    /// Evicts files from the cache until the total usage falls below the specified usage target.
    /// Uses <see cref="IL1CacheUtilization.CurrentOnDemandAndPreCacheUsageBytes()"/> to measure usage.
    /// Examines files in ascending order of their creation time.
    public async Task CleanUpEntriesAsync(
        Func<FileInfo, ChunkKey, bool> isCacheFileReserved,
        Func<ChunkKey, Task<IDisposable>> acquireWriteLockAsync,
        long? usageTargetBytes = null
    )
    {
        if (!_l1CacheUtilization.TryGetMaxCacheSizeBytes(out var maxCacheSize))
        {
            return;
        }
        // Clamped at 0 so a buffer larger than the max cannot produce a negative target. With a
        // max of 100 GB and a 25 GB buffer, the target is 75 GB.
        usageTargetBytes ??= Math.Max(maxCacheSize.Value - _cleanupTargetBufferSizeBytes, 0);
        _logger.LogDebug(
            "cleanup maxTotalCacheSize (bytes): {}, buffer size (bytes): {}, usage target (bytes): {}",
            maxCacheSize, _cleanupTargetBufferSizeBytes, usageTargetBytes);

        // Rescans and resynchronizes usage before evicting, then walks the files oldest first.
        var eligible = ComputeCurrentUsage().OrderBy(it => it.CreationTime);

        // Delete the oldest files until the total cache usage target is satisfied
        var diskCacheLocationAbsolutePath = Path.GetFullPath(_l1CacheConfigProvider.DiskCacheDataLocation);
        foreach (var file in eligible)
        {
            // Usage is re-read on every file because each removal lowers it.
            if (_l1CacheUtilization.CurrentOnDemandAndPreCacheUsageBytes() <= usageTargetBytes)
            {
                break;
            }

            // Files whose key cannot be inferred, or that the caller reserves, are never deleted.
            if (!TryInferChunkKey(file, out ChunkKey? chunkKey) ||
                isCacheFileReserved.Invoke(file, chunkKey))
            {
                continue;
            }

            if (!file.FullName.StartsWith(diskCacheLocationAbsolutePath))
            {
                _logger.LogError("Found disk cache file outside of disk cache path {}", file.FullName);
            }
            else
            {
                // The write lock is held across both the delete and the usage update, so other
                // holders of the chunk lock see neither half alone.
                using (await acquireWriteLockAsync.Invoke(chunkKey))
                {
                    File.Delete(file.FullName);
                    _l1CacheUtilization.TryRecordReadCacheRemoved(chunkKey);
                }
            }
        }
    }

    // The probability of disk exhaustion increases with the total cache usage; periodically clean up the disk cache to minimize the risk of exhaustion.
    // Clean up begins when usage reaches the max size minus 75% of the buffer size; the cleanup ends when total cache usage is below the configured capacity minus the buffer size.
    //
    // Example walkthrough:
    // Max total cache usage is 100 GB
    // Buffer size is 25 GB
    // Cleanup trigger usage is 81.25 GB

    private bool NeedsCleanup(long? usageTargetBytes)
    {
        if (!_l1CacheUtilization.TryGetMaxCacheSizeBytes(out var maxCacheSize))
        {
            return false;
        }

        var currentUsage = _l1CacheUtilization.CurrentOnDemandAndPreCacheUsageBytes();
        if (currentUsage > usageTargetBytes)
        {
            return true;
        }

        // With the default 1 GB buffer and a 250 GB max, cleanup triggers at 249.25 GB.
        var thresholdBytes = CleanupTriggerThresholdBytes(_cleanupTargetBufferSizeBytes, maxCacheSize.Value);
        return currentUsage >= thresholdBytes;
    }


    /// <summary>
    /// Returns false for files with no parent directory, other extensions, more than one
    /// underscore, or an unparsable offset. For example, "4096_abc.suitefscf" gives offset 4096 and
    /// timestamp "abc", while "4096.suitefscf" gives a null timestamp.
    /// </summary>
    public bool TryInferChunkKey(FileInfo file, [NotNullWhen(true)] out ChunkKey? chunkKey)
    {
        chunkKey = null;
        /* Supported formats:
         * {Asset ID}/{chunk_key_offset}_{chunk_key_timestamp}.suitefscf
         * {Asset ID}/{chunk_key_offset}_{chunk_key_timestamp}.suitefscftmp
         * {Asset ID}/{chunk_key_offset}_{chunk_key_timestamp}.suitefscfwriting...
         * */
        var assetIdDir = file.Directory;
        if (assetIdDir == null)
        {
            return false;
        }

        string assetIdString = assetIdDir.Name;
        IFileNodeIdentity nodeIdentity;

        if (file.Extension is ".suitefscf" or ".suitefscftmp")
        {
            // May register a new identity as a side effect of scanning.
            nodeIdentity = _fileNodeIdentityRepository.GetOrAddForAssetId(assetIdString);
        }
        else if (file.Extension.StartsWith(".suitefscfwriting"))
        {
            // In-progress writes get their own identity instead of a repository entry.
            nodeIdentity = new UploadingFile(assetIdString);
        }
        else
        {
            return false;
        }

        try
        {
            string[] parts = Path.GetFileNameWithoutExtension(file.Name).Split('_');
            if (parts.Length is not (1 or 2))
            {
                return false;
            }
            string? chunkKeyTimestamp = parts.Length == 2 && parts[1] != "" ? parts[1] : null;
            // Throws on non-numeric, negative or out-of-range text. The catch below turns that
            // into false.
            var chunkKeyOffset = Convert.ToUInt64(parts[0]);

            chunkKey = new ChunkKey(nodeIdentity, chunkKeyOffset, chunkKeyTimestamp);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to infer entry for file {}", file.Name);
            return false;
        }
    }

    private Dictionary<ChunkKey, long> ToChunkKeysAndSizes(List<FileInfo> filesList)
    {
        Dictionary<ChunkKey, long> chunkKeysAndSizes = new();
        foreach (var file in filesList)
        {
            try
            {
                if (TryInferChunkKey(file, out var key))
                {
                    // If two files yield equal keys, the size of the later one wins.
                    chunkKeysAndSizes[key] = file.Length;
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        return chunkKeysAndSizes;
    }

    /// <summary>
    /// Recurses into subdirectories. Unreadable files are skipped, and a failing directory listing
    /// drops that whole subtree. The subdirectory scan is deferred until enumeration, which
    /// ComputeCurrentUsage forces with ToList.
    /// </summary>
    private IEnumerable<FileInfo> GetCacheFiles(string dirPath)
    {
        if (!Directory.Exists(dirPath))
        {
            return Enumerable.Empty<FileInfo>();
        }

        try
        {
            var files = _diskOperations.GetFiles(dirPath);
            List<FileInfo> cacheFiles = new();
            foreach (var file in files)
            {
                try
                {
                    System.IO.FileInfo fi = _diskOperations.BuildFileInfo(file);
                    if (fi.Extension is ".suitefscf" or ".suitefscftmp" || fi.Extension.StartsWith(".suitefscfwriting"))
                    {
                        cacheFiles.Add(fi);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            var directories = _diskOperations.GetDirectories(dirPath);

            var filesInSubDir = directories.SelectMany(GetCacheFiles);
            return cacheFiles.Concat(filesInSubDir);
        }
        catch (Exception)
        {
            // ignored
        }

        return Enumerable.Empty<FileInfo>();
    }

    /// Returns the usage at which cleanup of the disk cache is triggered:
    /// the max cache size minus 75% of the cleanup buffer size.
    public static long CleanupTriggerThresholdBytes(long cleanupTargetBufferSizeBytes, long maxCacheSizeBytes)
    {
        var thresholdPercentage = 0.75;
        // Truncated toward zero. A 25 GB buffer gives 18.75 GB here.
        var thresholdBytes = (long)(cleanupTargetBufferSizeBytes * thresholdPercentage);
        return maxCacheSizeBytes - thresholdBytes;
    }

    public static long GetCleanupTargetBufferSizeBytes() => ByteSize.FromGigaBytes(1);
}
