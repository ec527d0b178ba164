/*
 * Exception with no message, for a rejected drive name.
 */
namespace FileSystemDataGateway.Drives;

public class InvalidDriveNameException : Exception
{
    public InvalidDriveNameException():base() { }
}
