/*
 * Builds a drive configuration for an account and project, asynchronously.
 */
namespace FileSystemDataGateway.Drives;

public interface IDriveConfigFactory
{
    Task<DriveConfig> GetDriveConfigAsync(
        string accountId,
        string projectId,
        bool requestsWindowsCompatability = false);
}
