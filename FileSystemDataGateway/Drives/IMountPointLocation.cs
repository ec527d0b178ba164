using DiskSupport;

namespace FileSystemDataGateway.Drives;

/// <summary>
///     Checks if a mount point is available for use.
/// </summary>
public interface IMountPointLocation
{
    public string GetMountPoint(DriveConfig config);
    /// <summary>
    /// DriveConflictCheck uses MatchingFrameDriveMount for known drives and MountInUse for anything
    /// else on the mount point.
    /// </summary>
    public bool MatchingFrameDriveMount(IDrive drive, DriveConfig config);
    public bool MountInUse(IDiskOperations diskOperations, DriveConfig config);
}
