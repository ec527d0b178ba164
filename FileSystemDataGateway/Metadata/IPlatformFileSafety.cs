namespace FileSystemDataGateway.Metadata;

/// <summary>
///     OS-aware safety checks for path reads and writes.
/// </summary>
public interface IPlatformFileSafety
{
    /// <summary>
    /// Reads and writes are checked separately, so a path can pass one check and fail the other.
    /// </summary>
    bool IsPathSafeForWrites(string path);

    bool IsPathSafeForReads(string path);
}
