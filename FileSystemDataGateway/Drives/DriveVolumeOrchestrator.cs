/*
 * Coordinates mounting and unmounting of one read-write volume together with metadata
 * synchronization and L1 pre-cache synchronization. Both operations run under a semaphore taken
 * from a DriveVolumeOperationSemaphore, so every orchestrator given the same instance is
 * serialized with this one. Mounting starts the synchronizations before the volume; unmounting
 * reverses that order. Disposal cancels the token used while waiting on the semaphore.
 */
using Concurrency;
using Microsoft.Extensions.Logging;
using FileSystemDataGateway.Metadata.Synchronization;
using FileSystemDataGateway.PreCache;

namespace FileSystemDataGateway.Drives;

public class DriveVolumeOrchestrator : IDriveVolumeOrchestrator
{
    private readonly IdempotentCancellationTokenSource _cancellationTokenSource = new();
    private readonly IMetadataSynchronization _metadataSynchronization;
    private readonly IVolume _readWriteVolume;
    private readonly ILogger<DriveVolumeOrchestrator> _logger;
    private readonly SemaphoreSlim _volumeOperationSemaphore;
    private bool _didTryToMountVolume = false;
    private readonly IL1PreCacheWriter _l1PreCacheWriter;

    public DriveVolumeOrchestrator(
        IVolume readWriteVolume,
        DriveVolumeOperationSemaphore driveVolumeOperationSemaphore,
        ILogger<DriveVolumeOrchestrator> logger,
        IMetadataSynchronization metadataSynchronization,
        IL1PreCacheWriter l1PreCacheWriter
    )
    {
        _logger = logger;
        _metadataSynchronization = metadataSynchronization;
        _readWriteVolume = readWriteVolume;
        _volumeOperationSemaphore = driveVolumeOperationSemaphore.Semaphore;
        _l1PreCacheWriter = l1PreCacheWriter;
    }

    public MountStatus GetMountStatus()
    {
        // Reports Mounting until the first mount attempt has finished, whether or not it
        // succeeded.
        if (!_didTryToMountVolume)
            return MountStatus.Mounting;
        return _readWriteVolume.Status;
    }

    public string GetMountPoint()
    {
        return _readWriteVolume.MountPoint;
    }

    public async Task MountAsync()
    {
        ObjectDisposedException.ThrowIf(_cancellationTokenSource.IsDisposed, this);
        using var _ = await _volumeOperationSemaphore.AcquireSlotAsync(
            _cancellationTokenSource.Token);

        _metadataSynchronization.Start();
        _l1PreCacheWriter.EnableSynchronization();
        await DoMountAsync();
    }

    public async Task UnmountAsync()
    {
        // Unlike MountAsync, unmounting after disposal is a silent no-op.
        if (_cancellationTokenSource.IsDisposed)
            return;
        using var _ = await _volumeOperationSemaphore.AcquireSlotAsync(
            _cancellationTokenSource.Token);

        await _readWriteVolume.UnmountAsync();
        await _metadataSynchronization.StopAsync();
        _l1PreCacheWriter.DisableSynchronization();
    }

    private async Task DoMountAsync()
    {
        // An already mounted volume is skipped, though MountAsync has still called Start and
        // EnableSynchronization again.
        if (_readWriteVolume.Status == MountStatus.Mounted)
            return;
        try
        {
            await _readWriteVolume.MountAsync();
        }
        finally
        {
            // Set in finally so a failed mount still moves GetMountStatus over to the volume's own
            // status.
            _didTryToMountVolume = true;
        }
    }


    public void Dispose()
    {
        // Cancelling before disposing makes pending semaphore waits using this token see
        // cancellation.
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }
}
