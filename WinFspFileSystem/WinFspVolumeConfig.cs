/*
 * Copies the mount point name and letter from a DriveConfig into read-only properties, which
 * WinFspVolume reads and also passes to WinFspFileSystem.
 */
using FileSystemDataGateway.Drives;

namespace WinFspFileSystem
{
    public class WinFspVolumeConfig
    {
        public WinFspVolumeConfig(DriveConfig driveConfig)
        {
            BaseVolumeName = driveConfig.MountPointName;
            TeamMountPointLetter = driveConfig.MountPointLetter;
        }

        public string BaseVolumeName { get; }
        public string TeamMountPointLetter { get; }
    }
}
