/*
 * Destination given by a symlink's source path, whether that path is rooted at the volume, and its
 * modification time.
 */
using DateTimeSupport;

namespace FileSystemDataGateway;

public record SymLinkEdgeDestination : IEdgeDestination
{
    public required string SourcePath { get; init; }
    public required bool IsRootedAtVolume { get; init; }
    public required DateTimeOffset LastModified { get; init; }

    /// <summary>
    /// Truncates to milliseconds before converting, the same way FileNode's file-time methods do.
    /// </summary>
    public ulong LastModifiedFileTime() => LastModified.TruncateToMillis().ToFileTimeUlong();
}
