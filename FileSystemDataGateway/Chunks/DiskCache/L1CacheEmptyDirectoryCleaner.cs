/*
 * Removes empty subdirectories from the cache data directory, keeping any whose last write is more
 * recent than MinimumEmptyAge. CleanupEmptyCacheDirectories walks every level of the tree and
 * checks each directory on its own.
 */
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks.DiskCache;

internal sealed class L1CacheEmptyDirectoryCleaner : IL1CacheEmptyDirectoryCleaner
{
    public static readonly TimeSpan MinimumEmptyAge = TimeSpan.FromMinutes(10);

    private readonly IL1CacheConfigProvider _cacheConfigProvider;
    private readonly DateTimeSupport.ITimeSource _timeSource;
    private readonly ILogger<L1CacheEmptyDirectoryCleaner> _logger;

    public L1CacheEmptyDirectoryCleaner(
        IL1CacheConfigProvider cacheConfigProvider,
        DateTimeSupport.ITimeSource timeSource,
        ILogger<L1CacheEmptyDirectoryCleaner> logger)
    {
        _cacheConfigProvider = cacheConfigProvider;
        _timeSource = timeSource;
        _logger = logger;
    }

    public void CleanupEmptyCacheDirectories()
    {
        string dataLocation = _cacheConfigProvider.DiskCacheDataLocation;
        if (!Directory.Exists(dataLocation))
        {
            return;
        }

        // Example: at 12:00 UTC the cutoff is 11:50, so an empty directory last written at 11:55
        // survives this pass.
        DateTime deleteCutoff = _timeSource.UtcNow().UtcDateTime - MinimumEmptyAge;
        foreach (var directory in Directory.EnumerateDirectories(dataLocation, "*", SearchOption.AllDirectories))
        {
            CleanupIfEmpty(directory, deleteCutoff);
        }
    }

    private void CleanupIfEmpty(string directory, DateTime deleteCutoff)
    {
        try
        {
            // Directory.Delete without recursion also refuses a non-empty directory, so a file
            // added after this check makes it throw instead of losing data.
            if (Directory.EnumerateFileSystemEntries(directory).Any())
            {
                return;
            }

            if (Directory.GetLastWriteTimeUtc(directory) > deleteCutoff)
            {
                return;
            }

            Directory.Delete(directory);
        }
        catch (Exception e) when (e is DirectoryNotFoundException or IOException)
        {
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to clean up empty cache directory {Directory}", directory);
        }
    }
}
