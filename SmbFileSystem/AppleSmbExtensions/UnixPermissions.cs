/*
 * Unix mode values built from octal strings, with file-type bits kept separate from the 755
 * permission bits.
 */
namespace SmbFileSystem.AppleSmbExtensions;

public static class UnixPermissions
{
    public static readonly ushort File = Convert.ToUInt16("0100000", 8);
    public static readonly ushort Directory = Convert.ToUInt16("0040000", 8);
    public static readonly ushort Symlink = Convert.ToUInt16("0120000", 8);

    public static readonly ushort Public = Convert.ToUInt16("755", 8);

    /// <summary>
    /// OR-ing a type with the permission bits gives a full mode, for example 0040000 | 0755 =
    /// 0040755 octal.
    /// </summary>
    public static readonly ushort PublicDirectory = (ushort)(Public | Directory);
    public static readonly ushort PublicFile = (ushort)(Public | File);
    public static readonly ushort PublicSymlink = (ushort)(Public | Symlink);
}
