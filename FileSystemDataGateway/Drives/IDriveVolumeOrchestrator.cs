/*
 * Mounts and unmounts a drive's volume and reports its status and mount point.
 */
namespace FileSystemDataGateway.Drives;

public interface IDriveVolumeOrchestrator
{
    MountStatus GetMountStatus();
    
    string GetMountPoint();

    Task MountAsync();

    Task UnmountAsync();
}
