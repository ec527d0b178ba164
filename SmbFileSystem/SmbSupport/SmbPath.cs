/*
 * Converts between backslash-separated SMB paths and host paths, and splits SMB paths into parent
 * and file name. Where the host separator is already a backslash, the two conversions change
 * nothing.
 */
using System.Linq;

namespace SmbFileSystem.SmbSupport;

public static class SmbPath
{
    public const char SmbDirSeparator = '\\';
    private static readonly char SystemDirSeparator = Path.DirectorySeparatorChar;

    public static string ToSystemPath(string path) => path.Replace(SmbDirSeparator, SystemDirSeparator);

    public static string FromSystemPath(string path) => path.Replace(SystemDirSeparator, SmbDirSeparator);

    /// <summary>
    /// Leading separators are stripped, so "\a\b" and "a\b" both become "a\b".
    /// </summary>
    public static string NormalizedPath(string path) => FromSystemPath(path).TrimStart(SmbDirSeparator);

    public static string Join(params string[] components) =>
        string.Join(SmbDirSeparator, components.Select(FromSystemPath));

    /// <summary>
    /// For "\a\b" the normalized path "a\b" splits into [a, b] and gives "a". A single component
    /// gives "" for the root, and the root itself gives null.
    /// </summary>
    public static string? ParentPath(string path)
    {
        var normalizedPath = NormalizedPath(path);
        if (normalizedPath == "")
        {
            return null;
        }
        var components = normalizedPath.Split(SmbDirSeparator);
        if (components.Length == 1)
        {
            return "";
        }
        return string.Join(SmbDirSeparator, components[..^1]);
    }

    public static string? FileName(string path)
    {
        var normalizedPath = NormalizedPath(path);
        if (normalizedPath == "")
        {
            return null;
        }
        var components = normalizedPath.Split(SmbDirSeparator);
        // A trailing separator leaves an empty last component, so "a\" yields "".
        return components.Last();
    }
}
