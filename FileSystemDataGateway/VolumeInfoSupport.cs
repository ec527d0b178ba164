/*
 * Answers disk queries for the free space at a location and the drive letters in use. Failures are
 * logged and returned as false or an empty array rather than thrown.
 */
using System.Diagnostics.CodeAnalysis;
using DiskSupport;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway;

public class VolumeInfoSupport : IVolumeInfoSupport
{
    private readonly IDiskOperations _diskOperations;
    private readonly ILogger<VolumeInfoSupport> _logger;

    public VolumeInfoSupport(
        IDiskOperations diskOperations,
        ILogger<VolumeInfoSupport> logger)
    {
        _diskOperations = diskOperations;
        _logger = logger;
    }

    public bool TryGetFreeSpace(string location, [NotNullWhen(true)] out long? freeSpaceBytes)
    {
        try
        {
            // Any exception from the disk operation is caught below. The result is then null, and
            // the NotNullWhen attribute tells callers the value is non-null only when true is
            // returned.
            freeSpaceBytes = _diskOperations.GetDriveFreeSpace(location);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "failed to get drive free space");
            freeSpaceBytes = default;
            return false;
        }
    }

    public char[] GetDriveLettersInUseForCurrentUser()
    {
        try
        {
            var driveNames = DriveInfo.GetDrives().Select(info => info.Name).ToArray();
            _logger.LogInformation("DriveInfo returned these drives: {}", string.Join(", ", driveNames));
            var driveLettersInUse =
                driveNames.Select(name => name[0]).ToArray();
            _logger.LogInformation("First letter of each drive: {}", driveLettersInUse);
            return driveLettersInUse;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "failed to get drives for current user");
            // An empty array on failure looks the same to callers as having no drives in use.
            return [];
        }
    }
}
