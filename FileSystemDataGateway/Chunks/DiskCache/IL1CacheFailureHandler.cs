/*
 * Receives cache write successes and cache file creation failures; disposable.
 */
namespace FileSystemDataGateway.Chunks.DiskCache;

public interface IL1CacheFailureHandler : IDisposable
{
    void NotifyCacheWriteSuccess();

    void NotifyCacheFileCreationFailure();
}
