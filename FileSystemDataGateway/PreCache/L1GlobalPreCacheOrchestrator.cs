/*
 * Adds and removes pre-cache paths in both the persisted entry list and every drive's L1
 * reservations, serialised by a single-slot semaphore so an add and a remove cannot interleave.
 * Adding persists the path, then registers it with each drive's reservations and asks that drive's
 * writer to populate it, all drives in parallel. Removing persists the removal, then releases each
 * drive's reservations for the path. Synchronisation runs every drive's writer concurrently and
 * does not take the lock.
 */
using Concurrency;
using ConfigurationSupport;
using FileSystemDataGateway.Drives;

namespace FileSystemDataGateway.PreCache;

public class L1GlobalPreCacheOrchestrator : IL1GlobalPreCacheOrchestrator
{
    private readonly IPreCacheEntryRepository _preCacheEntryRepository;
    private readonly IDriveRepository _driveRepository;
    private readonly SemaphoreSlim _lock;

    public L1GlobalPreCacheOrchestrator(IPreCacheEntryRepository preCacheEntryRepository, IDriveRepository driveRepository)
    {
        _preCacheEntryRepository = preCacheEntryRepository;
        _driveRepository = driveRepository;
        _lock = new SemaphoreSlim(1);
    }

    public async Task<bool> TryAddAsync(string path)
    {
        using var syncLock = await _lock.AcquireSlotAsync();

        // If the repository refuses, for example when there is no session, no drive is touched.
        if (!await _preCacheEntryRepository.TryAddAsync(path))
            return false;

        await Task.WhenAll(_driveRepository.GetAllDrives().Select(drive =>
        {
            // ChunkReservations.TryReserve records nothing for an unregistered path, so the path
            // is registered before population starts.
            drive.L1PreCacheChunkReservations.TryAddPath(path);

            return drive.L1PreCacheWriter.TryPopulateEntryAsync(path);
        }));

        return true;
    }

    public async Task<bool> TryRemoveAsync(string path)
    {
        using var syncLock = await _lock.AcquireSlotAsync();

        if (!await _preCacheEntryRepository.TryRemoveAsync(path))
            return false;

        foreach (var drive in _driveRepository.GetAllDrives())
            drive.L1PreCacheChunkReservations.ReleaseForPreCachePath(path);
        
        return true;
    }

    public async Task RunPreCacheSynchronizationOnceAsync()
    {
        await Task.WhenAll(_driveRepository.GetAllDrives().Select(d => d.L1PreCacheWriter.SynchronizeEntriesAsync()));
    }
}
