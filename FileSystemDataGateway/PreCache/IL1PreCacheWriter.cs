/*
 * Declares a writer with a scan counter, async per-path population, bulk synchronization, and
 * bool-returning switches for synchronization.
 */
#nullable enable
namespace FileSystemDataGateway.PreCache;

public interface IL1PreCacheWriter
{
    long PreCacheScansInProgress { get; }
    Task<bool> TryPopulateEntryAsync(string preCachePath);
    Task SynchronizeEntriesAsync();
    bool EnableSynchronization();
    bool DisableSynchronization();
}
