/*
 * Checks a drive configuration against the repository for mount conflicts.
 */
namespace FileSystemDataGateway.Drives;

public interface IDriveConflictCheck
{
    Task<DriveConflictResult> DetectAsync(IDriveRepository driveRepository, DriveConfig config);
}
