/*
 * Declares the disk cache's configuration: where the cache and its data live, whether the flush
 * cache is in use, and how large the cache may grow. Location and size changes report their
 * outcome as nested result values.
 */
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Chunks.DiskCache;

public interface IL1CacheConfigProvider
{
    /// <summary>
    /// Distinct failures let callers tell an exFAT drive or an invalid location apart from a
    /// generic failure.
    /// </summary>
    public enum TryUpdateLocationResult
    {
        Success,
        FailureDriveFormatExFat,
        Failure,
        FailureLocationInvalid,
    }

    public enum TryUpdateSizeResult
    {
        Success,
        FailureSizeTooSmall,
        Failure
    }

    string DiskCacheLocation { get; }

    string DiskCacheDataLocation { get; }

    bool FlushCacheInUse { get; }

    string ConfigFilePath { get; }

    bool HasNewLocationActiveCallback { get; }

    TryUpdateLocationResult TryUpdateLocation(string newCacheLocation, IReadOnlyList<string> invalidCacheMountPoints);

    TryUpdateSizeResult TryUpdateSize(double newSizeInGigabytes);

    void SetFlushCacheInUse(bool isInUse);

    bool EnsureValidDiskCacheLocation();

    void SetNewLocationActiveCallback(Action callback);

    void RemoveNewLocationActiveCallback();

    bool TryGetReadCacheEntryLocation(ChunkKey chunkKey, [NotNullWhen(true)] out string? location);

    string GetFlushCacheEntryLocation(ChunkKey chunkKey, string clientId);

    /// <summary>
    /// When this returns true, result is non-null.
    /// </summary>
    bool TryGetOrCreateMaxDiskUsageBytes([NotNullWhen(true)] out long? result);
}
