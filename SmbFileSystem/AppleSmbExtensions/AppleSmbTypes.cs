namespace SmbFileSystem.AppleSmbExtensions;

/// <summary>The 16-byte compressed Finder info of an AAPL READDIR_ATTR entry.</summary>
public interface ICompressedFinderInfo
{
    /// <summary>
    /// Must be exactly 16 bytes, because the 104-byte name offset counts on that.
    /// </summary>
    ReadOnlyMemory<byte> ToBytes();
}

// AAPL create context values (Apple SMB client's smb_2.h, Samba vfs_fruit).
public enum AppleCommandCode : uint
{
    AAPL_SERVER_QUERY = 1,
}

[Flags]
public enum AppleQuery : ulong
{
    AAPL_SERVER_CAPS = 0x1,
    AAPL_VOLUME_CAPS = 0x2,
}

[Flags]
public enum AppleClientServerCapabilities : ulong
{
    AAPL_SUPPORTS_READ_DIR_ATTR = 0x1,
    AAPL_UNIX_BASED = 0x4,
    AAPL_SUPPORTS_READ_DIR_ATTR_V2 = 0x10,
}

[Flags]
public enum AppleVolumeCapabilities : ulong
{
    /// <summary>
    /// NONE is the only volume capability defined.
    /// </summary>
    NONE = 0x0,
}

/// <summary>The flags field of a READDIR_ATTR_V2 directory entry.</summary>
[Flags]
public enum AppleReadDirFlags : ushort
{
    NONE = 0x0,
    AAPL_READ_DIR_NO_XATTR = 0x1,
}
