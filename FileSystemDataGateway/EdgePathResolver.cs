/*
 * Turns a file path into the node it finally points at by looking up each path prefix through
 * IFileMetadata. The walk removes "." and ".." components as it goes. At each symlink it splices
 * the link's target in front of the remaining components and starts over. It yields the final hard
 * edge together with the rewritten path, or null when a lookup fails, a target can't be made
 * absolute, ".." climbs above the root, or the jump limit is exceeded.
 */
using FileSystemSupport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FileSystemDataGateway;

public class EdgePathResolver
{
    IFileMetadata _fileMetadata;

    public EdgePathResolver(IFileMetadata fileMetadata)
    {
        _fileMetadata = fileMetadata;
    }

    /// <summary>
    /// Makes a symlink target absolute relative to the link's own directory, with backslashes
    /// turned into slashes. For example, source "../x" and link "/a/b/link" give "/a/b/../x"; the
    /// ".." is left for the component walk to remove.
    /// </summary>
    public static string? TryGetAbsoluteSourcePath(string sourcePath, string symlinkPath)
    {
        sourcePath = NormalizePath(sourcePath);
        symlinkPath = NormalizePath(symlinkPath);

        if (sourcePath.StartsWith("/"))
        {
            return sourcePath;
        }
        // Returns null when the link path has no parent directory, such as the root.
        var sourcePathWorkingDir = System.IO.Path.GetDirectoryName(symlinkPath);
        if (sourcePathWorkingDir == null)
            return null;
        // The result is normalized again because GetDirectoryName and Join may use backslashes. A
        // relative link path such as "link" has an empty directory, so the result is "x", which is
        // rejected below.
        var combinedSourcePath = NormalizePath(System.IO.Path.Join(sourcePathWorkingDir, sourcePath));
        if (!combinedSourcePath.StartsWith("/"))
        {
            // Something has gone wrong if this is true.
            return null;
        }
        return combinedSourcePath;
    }

    static string NormalizePath(string path)
    {
        return path.Replace(@"\", "/");
    }

    // There are up to 50 symlink jumps allowed. Eventually returns the last fileNode and the path at time of reaching it.
    public async Task<(HardEdgeDestination FileEdgeDestination, string Path)?> ResolvePathFollowingSymlinksAsync(string path, CancellationToken token = default)
    {
        var pathComponents = PathHelper.NormalizedFilePath(path).Split("/").ToList();
        return await ResolvePathComponentsFollowingSymlinksAsync(pathComponents, token, 0);
    }

    private async Task<(HardEdgeDestination FileEdgeDestination, string Path)?> ResolvePathComponentsFollowingSymlinksAsync(List<string> pathComponents, CancellationToken token, int recursionDepth)
    {
        // Depths 0 through 50 are accepted. Each followed symlink adds one, so a symlink cycle
        // ends here instead of recursing forever.
        if (recursionDepth > 50)
        {
            return null;
        }
        var index = 0;

        while (index < pathComponents.Count)
        {
            // The list is changed in place, and "continue" re-examines the same index without a
            // lookup. For example, [a, .., b] at index 1 becomes [b] at index 0.
            switch (pathComponents[index])
            {
                case ".":
                    pathComponents.RemoveAt(index);
                    continue;
                case ".." when index == 0:
                    return null;
                case "..":
                    pathComponents.RemoveRange(index - 1, 2);
                    index -= 1;
                    continue;
            }

            // Each prefix is looked up in turn, so a path of n components costs up to n metadata
            // lookups per pass.
            var subPath = "/" + string.Join("/", pathComponents.Take(index + 1));
            var fileNode = await _fileMetadata.TryGetFileNodeByPathAsync(subPath, token);
            if (fileNode == null)
                return null;
            var fileEdgeDestination2 = fileNode.EdgeDestination;

            // A hard edge before the last component is a directory along the way and the walk
            // continues past it.
            if (index == pathComponents.Count - 1 && fileEdgeDestination2 is HardEdgeDestination hardEdge)
            {
                // This is a hard link and no symlinks are successively involved at this point.
                var newPath = "/" + string.Join("/", pathComponents);
                return (hardEdge, newPath);
            }
            if (fileEdgeDestination2 is SymLinkEdgeDestination symLink2)
            {
                // Try resolve and continue as normal.
                var newSymlinkPath = TryGetAbsoluteSourcePath(symLink2.SourcePath, subPath);
                if (newSymlinkPath == null)
                    return null;
                var newPathComponents = PathHelper.NormalizedFilePath(newSymlinkPath).Split("/").ToList();
                // Components after the symlink are appended to its target, and the new list is
                // resolved from its start.
                var remainingPathComponents = pathComponents.Skip(index + 1);
                var resolvedPath = newPathComponents.Concat(remainingPathComponents).ToList();
                return await ResolvePathComponentsFollowingSymlinksAsync(resolvedPath, token, recursionDepth + 1);
            }

            index += 1;
        }
        // Reached when the list becomes empty or the last component is neither a hard edge nor a
        // symlink.
        return null;
    }
}
