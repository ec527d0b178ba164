/*
 * Declares async storage of path strings: add, remove, and read them all as a list.
 */
#nullable enable
namespace FileSystemDataGateway.PreCache;

public interface IPreCacheEntryRepository
{
    Task<bool> TryAddAsync(string path);
    Task<bool> TryRemoveAsync(string path);
    Task<List<string>> TryGetAllAsync();
}
