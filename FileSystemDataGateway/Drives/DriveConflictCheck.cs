/*
 * Decides whether mounting a drive config conflicts with the current state. It looks for a known
 * drive whose mount matches the config. If none matches, it checks whether the mount point is
 * already in use on disk. The work is synchronous; results are wrapped in completed tasks.
 */
using System.Linq;
using System.Threading.Tasks;
using DiskSupport;

namespace FileSystemDataGateway.Drives;

public class DriveConflictCheck : IDriveConflictCheck
{
    private IDiskOperations _diskOperations;
    private IMountPointLocation _mountPointLocation;

    public DriveConflictCheck(IDiskOperations diskOperations, IMountPointLocation mountPointLocation)
    {
        _diskOperations = diskOperations;
        _mountPointLocation = mountPointLocation;
    }

    /// <summary>
    /// Null means no conflict. A result with a null Config means the mount point is in use without
    /// a matching known drive. Otherwise the result carries the existing drive's different config.
    /// </summary>
    public Task<DriveConflictResult?> DetectAsync(IDriveRepository driveRepository, DriveConfig config)
    {
        var existingDrive = driveRepository.GetAllDrives().FirstOrDefault(drive => _mountPointLocation.MatchingFrameDriveMount(drive, config));
        //No existing drive, but the mount point may already be in use.
        if (existingDrive == null)
        {
            if (_mountPointLocation.MountInUse(_diskOperations, config))
            {
                return Task.FromResult<DriveConflictResult?>(new DriveConflictResult()
                {
                    Config = null,
                });
            }
            return Task.FromResult<DriveConflictResult?>(null);
        }
        //No conflict, existing config matches
        if (existingDrive.Config == config)
        {
            // Records compare every property by value, so a drive that differs only in
            // MountPointLetter still falls through to the conflict result.
            return Task.FromResult<DriveConflictResult?>(null);
        }
        //Conflict, conflicting config exists
        return Task.FromResult<DriveConflictResult?>(new DriveConflictResult()
        {
            Config = existingDrive.Config,
        });
    }
}
