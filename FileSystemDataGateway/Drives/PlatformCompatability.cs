namespace FileSystemDataGateway.Drives;

public static class PlatformCompatability
{
    /// <summary>The longest volume name the platforms accept (a FAT/NTFS volume label allows 32).</summary>
    public const int MaxMountPointNameLength = 32;

    /// <summary>
    /// Makes a project name usable as a volume name: path separators, ':' and control characters become '-',
    /// surrounding spaces and dots go, and the name is cut to <see cref="MaxMountPointNameLength"/>.
    /// </summary>
    /// <exception cref="InvalidDriveNameException">Nothing usable is left.</exception>
    public static string NormalizeMountPointName(string projectName)
    {
        var replaced = new string(projectName
            .Select(c => c is '/' or '\\' or ':' || char.IsControl(c) ? '-' : c)
            .ToArray());
        var name = replaced.Trim().Trim('.');
        if (name.Length > MaxMountPointNameLength)
        {
            // When the 32nd char is a high surrogate, the cut is made at 31 so a surrogate pair is
            // not split. For example, 31 letters followed by an emoji keeps just the 31 letters.
            var length = char.IsHighSurrogate(name[MaxMountPointNameLength - 1]) ? MaxMountPointNameLength - 1 : MaxMountPointNameLength;
            name = name[..length].TrimEnd().TrimEnd('.');
        }

        // A name made only of '-', ' ' and '.' is rejected. For example, "///" becomes "---" and
        // throws.
        if (name.Trim('-', ' ', '.').Length == 0)
        {
            throw new InvalidDriveNameException();
        }
        return name;
    }
}
