namespace FileSystemDataGateway;

/// <summary>
/// Both members are required, so every instance must state its path and whether that path is
/// rooted.
/// </summary>
public record SymlinkSource
{
    public required string SourcePath { get; init; }

    // Indicates whether the SourcePath is rooted (absolute path), which disregards any mount point
    // config. Set to true when the symlink points to a root folder of the drive, including the
    // virtual root (.root).
    public required bool IsRootedAtVolume { get; init; }
}
