using DiskSupport;
using FileSystemDataGateway.Drives;

namespace FileSystemDataGateway;

/// <summary>
/// Drives on Windows are mounted at a drive letter; two drives clash when they want the same letter.
/// </summary>
public class WindowsMountPointLocation
    : IMountPointLocation
{
    public string GetMountPoint(DriveConfig config)
    {
        // Example: letter "Z" gives "Z:\". A null letter gives ":\", which is why MountInUse
        // checks for null first.
        return config.MountPointLetter + ":\\";
    }

    public bool MatchingFrameDriveMount(IDrive          drive,
                                        DriveConfig config)
    {
        // Letters are compared ignoring case when both drives have one; otherwise the mount point
        // names must match exactly.
        if (drive.Config.MountPointLetter != null && config.MountPointLetter != null)
        {
            return string.Equals(drive.Config.MountPointLetter, config.MountPointLetter, StringComparison.OrdinalIgnoreCase);
        }
        return drive.Config.MountPointName == config.MountPointName;
    }

    public bool MountInUse(IDiskOperations diskOperations, DriveConfig config)
    {
        return config.MountPointLetter != null && diskOperations.DirectoryExists(GetMountPoint(config));
    }
}
