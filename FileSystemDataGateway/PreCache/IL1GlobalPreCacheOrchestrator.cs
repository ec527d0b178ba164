/*
 * Declares asynchronous add and remove of string paths, each returning a success flag, plus one
 * synchronization pass.
 */
#nullable enable
using System.Threading.Tasks;

namespace FileSystemDataGateway.PreCache;

public interface IL1GlobalPreCacheOrchestrator
{
    Task<bool> TryAddAsync(string path);
    Task<bool> TryRemoveAsync(string path);
    Task RunPreCacheSynchronizationOnceAsync();
}
