/*
 * Thrown on a conflict carrying no config; replacement cannot override it.
 */
namespace FileSystemDataGateway.Drives;

public class DriveConflictNonSuiteException : Exception
{
    public DriveConflictNonSuiteException() : base("Failed to mount. Conflicting Non Suite drive") { }
}
