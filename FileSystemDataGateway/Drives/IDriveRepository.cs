/*
 * Mounts, looks up and deactivates drives by account and project, and lists all drives and mount
 * points.
 */
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata.Operations;

namespace FileSystemDataGateway.Drives;

public interface IDriveRepository : IAsyncDisposable
{
    /// <summary>
    /// Replacing a conflicting drive is opt-in.
    /// </summary>
    Task<IDrive> MountDriveAsync(DriveConfig config, bool replaceConflicting = false);
    
    IDrive GetDrive(string accountId, string projectId);

    Task DeactivateDriveAsync(string accountId, string projectId);

    IDrive[] GetAllDrives();

    Task DeactivateAllDrivesAsync();

    string[] GetAllMountPoints();
}
