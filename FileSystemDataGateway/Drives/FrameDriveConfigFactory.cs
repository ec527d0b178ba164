/*
 * Builds a DriveConfig for an account and project from the project record fetched through the
 * Frame client, taking the normalized mount point name and the root asset id from it.
 */
using FrameApi;
using Prelude;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Drives;

public class FrameDriveConfigFactory : IDriveConfigFactory
{
    private IPlatformSupport _platformSupport;
    private IFrameApiClient _frameClient;

    public FrameDriveConfigFactory(IPlatformSupport platformSupport, IFrameApiClient frameClient)
    {
        _platformSupport = platformSupport;
        _frameClient = frameClient;
    }

    /// <summary>
    /// Gets a DriveConfig from frame. If this method returns, a valid drive config can be created.
    /// </summary>
    public async Task<DriveConfig> GetDriveConfigAsync(string accountId, string projectId, bool requestsWindowsCompatibility = false)
    {
        // Any failure fetching the project propagates, so no config is returned.
        var project = await _frameClient.GetProjectAsync(accountId, projectId);
        // Compatibility is forced on when running on Windows; elsewhere it follows
        // requestsWindowsCompatibility.
        var isWindowsCompatabilityEnabled = _platformSupport.IsWindows || requestsWindowsCompatibility;
        return new DriveConfig
        {
            AccountId = accountId,
            ProjectId = projectId,
            MountPointName = PlatformCompatability.NormalizeMountPointName(project.Name),
            RootAssetId = project.RootAssetId,
            IsWindowsCompatabilityEnabled = isWindowsCompatabilityEnabled
        };
    }
}
