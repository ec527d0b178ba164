using FileSystemDataGateway.Drives;
using FileSystemSupport;

namespace FileSystemDataGateway.Metadata;

/// <summary>
/// Which names the drive shows and accepts: no path component over 255 characters, and with Windows compatibility
/// none that Windows cannot hold (reserved characters, control characters, a trailing dot or space, device names).
/// </summary>
public class PlatformFileSafety(DriveConfig driveConfig) : IPlatformFileSafety
{
    private static readonly char[] WindowsReservedCharacters = ['<', '>', ':', '"', '\\', '|', '?', '*'];

    /// <summary>
    /// Device names match case-insensitively. Only COM1–COM9 and LPT1–LPT9 are generated, so COM0
    /// and COM10 pass.
    /// </summary>
    private static readonly HashSet<string> WindowsDeviceNames = new(
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" })],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes check the whole path's length and every normalized component. Reads check a single
    /// name against the per-component limit.
    /// </summary>
    public bool IsPathSafeForWrites(string path) =>
        !PathHelper.PathIsTooLong(path)
        && (!driveConfig.IsWindowsCompatabilityEnabled
            || PathHelper.NormalizedFilePath(path).Split('/').All(IsWindowsCompatibleName));

    public bool IsPathSafeForReads(string name) =>
        name.Length <= PathHelper.MaxFilePathComponentLength
        && (!driveConfig.IsWindowsCompatabilityEnabled || IsWindowsCompatibleName(name));

    /// <summary>
    /// The device check uses the text before the first dot with trailing spaces trimmed, so
    /// "nul.txt" and "CON .log" are rejected while "CONSOLE" passes.
    /// </summary>
    private static bool IsWindowsCompatibleName(string name) =>
        name.IndexOfAny(WindowsReservedCharacters) < 0
        && !name.Any(char.IsControl)
        && !name.EndsWith('.') && !name.EndsWith(' ')
        && !WindowsDeviceNames.Contains(name.Split('.')[0].TrimEnd());
}
