/*
 * Keeps one drive per account and project and manages their lifecycle. Mounts are serialized by a
 * single-slot semaphore. Each mount first runs the conflict check, then either remounts an already
 * known drive or builds one through the factory, initializes it and registers it. Deactivation
 * removes a drive from the dictionary before disposing it, and disposal deactivates the drives
 * once; afterwards the lookup and mount methods throw ObjectDisposedException.
 */
using System.Collections.Concurrent;
using Concurrency;

namespace FileSystemDataGateway.Drives;

public sealed class DriveRepository : IDriveRepository
{
    private readonly ConcurrentDictionary<DriveConfigKey, IDrive> _drives;
    private readonly ThreadSafeFlag _isDisposed;
    private readonly SemaphoreSlim _mountDriveSemaphore;

    private Func<DriveConfig, IDrive> _driveFactory;
    private IDriveConflictCheck _conflictCheck;

    public DriveRepository(Func<DriveConfig, IDrive> driveFactory, IDriveConflictCheck conflictCheck)
    {
        _driveFactory = driveFactory;
        _conflictCheck = conflictCheck;
        _drives = new ConcurrentDictionary<DriveConfigKey, IDrive>();
        _isDisposed = new ThreadSafeFlag();
        _mountDriveSemaphore = new SemaphoreSlim(initialCount: 1);
    }

    public async Task<IDrive> MountDriveAsync(DriveConfig config, bool replaceConflicting = false)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        using var _ = await _mountDriveSemaphore.AcquireSlotAsync(CancellationToken.None);

        // A null result means no conflict. A result without Config always fails; one with Config
        // fails unless replaceConflicting is true, in which case that drive is deactivated before
        // continuing.
        var result = await _conflictCheck.DetectAsync(this, config);
        if (result is not null)
        {
            if (result.Config is null)
                throw new DriveConflictNonSuiteException();
            if (!replaceConflicting)
                throw new DriveConflictException();
            await DeactivateDriveAsync(result.Config.AccountId, result.Config.ProjectId);
        }

        var key = new DriveConfigKey
        {
            AccountId = config.AccountId,
            ProjectId = config.ProjectId
        };

        // When this account and project are already registered, the existing drive's volume is
        // mounted again rather than building a second drive.
        if (_drives.TryGetValue(key, out var existingDrive))
        {
            await existingDrive.DriveVolumeOrchestrator.MountAsync();
            return existingDrive;
        }

        var newDrive = _driveFactory(config);
        await newDrive.InitializeAsync();

        // Added only after InitializeAsync succeeds, so a failing initialization leaves nothing
        // registered.
        _drives.TryAdd(key, newDrive);

        return newDrive;
    }

    public IDrive? GetDrive(string accountId, string projectId)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        DriveConfigKey key = new()
        {
            AccountId = accountId,
            ProjectId = projectId
        };
        return _drives.GetValueOrDefault(key);
    }

    public IDrive[] GetAllDrives()
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        return _drives.Values.ToArray();
    }

    public async Task DeactivateDriveAsync(string accountId, string projectId)
    {
        DriveConfigKey key = new()
        {
            AccountId = accountId,
            ProjectId = projectId
        };
        // Removing first means only the caller that wins TryRemove disposes the drive; there is no
        // disposed check here, so disposal can call it.
        if (_drives.TryRemove(key, out var removedDrive))
            await removedDrive.DisposeAsync();
    }

    public async Task DeactivateAllDrivesAsync()
    {
        // Snapshots the entries, then deactivates all of them concurrently.
        await Task.WhenAll(_drives
            .ToArray()
            .Select((d) => DeactivateDriveAsync(d.Key.AccountId, d.Key.ProjectId)));
    }

    public async ValueTask DisposeAsync()
    {
        if (_isDisposed.TrySet())
            await DeactivateAllDrivesAsync();
    }

    public string[] GetAllMountPoints()
    {
        return GetAllDrives()
            .Select(it => it.DriveVolumeOrchestrator.GetMountPoint()).ToArray();
    }

    private record DriveConfigKey
    {
        public required string AccountId { get; init; }
        public required string ProjectId { get; init; }
    }
}
