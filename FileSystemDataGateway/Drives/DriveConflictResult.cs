/*
 * Conflict detail; a null Config makes mounting fail unconditionally.
 */
namespace FileSystemDataGateway.Drives;

public record DriveConflictResult
{
    public DriveConfig? Config { get; init; }
}
