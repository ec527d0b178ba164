/*
 * Records a symlink's source path and whether it is rooted.
 */
using System.Diagnostics.CodeAnalysis;

namespace FrameApi;

public record SymlinkMetadata()
{
    public required bool IsRooted;
    public required string SourcePath;
}
