/*
 * Maps a drive to a mount path under /media on Linux and matches mounted drives by mount point
 * name alone.
 */
using DiskSupport;
using FileSystemDataGateway.Drives;
using FileSystemSupport;

namespace FileSystemDataGateway;

public class LinuxMountPointLocation
    : IMountPointLocation
{
    public string GetMountPoint(DriveConfig config)
    {
        // For example, a MountPointName of "Frame" gives "/media/Frame".
        return "/media/"+config.MountPointName;
    }

    public bool MatchingFrameDriveMount(IDrive          drive,
                                        DriveConfig config)
    {
        // Compares only MountPointName, so two configs with the same name match here even if their
        // other settings differ.
        return drive.Config.MountPointName == config.MountPointName;
    }

    public bool MountInUse(IDiskOperations diskOperations, DriveConfig config)
    {
        // Not implemented on Linux at this time.
        return false;
    }
}
