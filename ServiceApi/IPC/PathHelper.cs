/*
 * String extensions that decide whether a path is the mount point itself or lies below it, and
 * give the remainder after the mount point.
 */
using System.Diagnostics.CodeAnalysis;

namespace ServiceApi.IPC;

static class PathHelper
{
    public static bool IsUnderMountPoint(this string path, string mountPoint)
    {
        if (!path.StartsWith(mountPoint))
        {
            return false;
        }

        var hasExactLength = path.Length == mountPoint.Length;
        // A prefix match alone is not enough. For mount "/mnt/d", "/mnt/d/x" passes but "/mnt/dx"
        // fails, because the next character must be '/' or '\\'.
        var hasMountSlash = hasExactLength || path[mountPoint.Length] is '/' or '\\';
        return hasMountSlash;
    }

    public static bool TryGetRelativePathFrom(
        this string path, string mountPoint,
        [NotNullWhen(true)] out string? relativePath)
    {
        if (!IsUnderMountPoint(path, mountPoint))
        {
            relativePath = default;
            return false;
        }
            
        // An exact match yields "/"; otherwise the remainder keeps its leading separator, for
        // example "/x".
        relativePath = path.Length == mountPoint.Length 
            ? "/" 
            : path[mountPoint.Length..];
        return true;
    }

}
