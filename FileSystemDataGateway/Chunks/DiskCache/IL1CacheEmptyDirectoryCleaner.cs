namespace FileSystemDataGateway.Chunks.DiskCache;

/// <summary>
///     Removes leftover empty cache directories that the disk-usage LRU eviction
///     leaves behind as individual cache files are deleted one at a time.
/// </summary>
public interface IL1CacheEmptyDirectoryCleaner
{
    /// <summary>
    ///     Removes every empty directory under the current read-cache and
    ///     flush-cache roots (including any nested empty directories created when
    ///     emptying a directory cascades into its empty ancestors). Safe to call at
    ///     any time, including while the disk cache is actively evicting entries.
    /// </summary>
    void CleanupEmptyCacheDirectories();
}
