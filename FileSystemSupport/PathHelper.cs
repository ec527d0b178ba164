/*
 * String helpers for slash-separated paths in which the empty string names the root directory.
 */
namespace FileSystemSupport;

public static class PathHelper
{
    public const int MaxFilePathComponentLength = 255;

    public const string RootDirectoryName = "";

    public static bool PathIsTooLong(string path)
    {
        // A single component of 256 characters anywhere makes this true, while the empty
        // components produced by doubled slashes have length zero.
        return NormalizedFilePath(path).Split("/").Any(component => component.Length > MaxFilePathComponentLength);
    }

    public static string NormalizedFilePath(string filePath)
    {
        return filePath.Replace("\\", "/").TrimStart('/');
    }

    public static (string parentPath, string fileName) GetParentPathAndFileName(string path)
    {
        var indexOfLastPathSeparator = path.LastIndexOf("/", StringComparison.InvariantCulture);
        var notFound = indexOfLastPathSeparator < 0;
        // The input is not normalized first: "a/b/c" gives ("a/b", "c"), "c" gives ("", "c") and
        // "/x" gives ("", "x").
        var parentPath = indexOfLastPathSeparator < 0
            ? RootDirectoryName
            : path.Substring(0, indexOfLastPathSeparator);
        var fileName = notFound
            ? path
            : path.Substring(indexOfLastPathSeparator + 1);
        return (parentPath, fileName);
    }

    public static bool IsRootDirectory(string rawPath)
    {
        // A lone slash, a lone backslash and the empty string all count as the root.
        return NormalizedFilePath(rawPath) == RootDirectoryName;
    }
}
