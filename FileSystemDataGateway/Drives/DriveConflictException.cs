/*
 * Thrown by mounting when a conflicting drive exists and replacement wasn't requested.
 */
namespace FileSystemDataGateway.Drives;

public class DriveConflictException : Exception
{
    public DriveConflictException() : base("Failed to mount. Conflicting Suite drive") { }
}
