/*
 * Wire values of SMB2 request and response fields. The [Flags] enums are bit masks combined with
 * |, and the others hold one value each. Several list only the values this server names, and a
 * cast from the wire still keeps any undeclared bits or values.
 */
namespace SmbFileSystem.SmbCommands;

[Flags]
public enum Smb2SessionFlags : ushort
{
    None = 0x0,
    IsGuest = 0x1,
}

/// <summary>
/// States combine: 0x3 is read and handle caching, and 0x7 adds write caching.
/// </summary>
[Flags]
public enum LeaseState : uint
{
    SMB2_LEASE_NONE = 0x0,
    SMB2_LEASE_READ_CACHING = 0x1,
    SMB2_LEASE_HANDLE_CACHING = 0x2,
    SMB2_LEASE_WRITE_CACHING = 0x4,
}

public enum CreateAction : uint
{
    FILE_SUPERSEDED = 0,
    FILE_OPENED = 1,
    FILE_CREATED = 2,
    FILE_OVERWRITTEN = 3,
}

public enum CreateDisposition : uint
{
    FILE_SUPERSEDE = 0,
    FILE_OPEN = 1,
    FILE_CREATE = 2,
    FILE_OPEN_IF = 3,
    FILE_OVERWRITE = 4,
    FILE_OVERWRITE_IF = 5,
}

/// <summary>
/// Only four option bits are named; a received mask may hold others.
/// </summary>
[Flags]
public enum CreateOptions : uint
{
    FILE_DIRECTORY_FILE = 0x1,
    FILE_NON_DIRECTORY_FILE = 0x40,
    FILE_DELETE_ON_CLOSE = 0x1000,
    FILE_OPEN_REPARSE_POINT = 0x200000,
}

[Flags]
public enum CloseFlags : ushort
{
    NONE = 0x0,
    POSTQUERY_ATTRIB = 0x1,
}

/// <summary>
/// Bit flags of the QUERY_DIRECTORY request, tested one by one.
/// </summary>
[Flags]
public enum QueryDirectoryFlags : byte
{
    SMB2_RESTART_SCANS = 0x1,
    SMB2_RETURN_SINGLE_ENTRY = 0x2,
    SMB2_INDEX_SPECIFIED = 0x4,
}

public enum QueryDirectoryFileInformationClass : byte
{
    /// <summary>
    /// The only information class named here.
    /// </summary>
    FileIdBothDirectoryInformation = 0x25,
}

/// <summary>
/// Bits the client combines to choose which changes a CHANGE_NOTIFY reports.
/// </summary>
[Flags]
public enum ChangeNotifyCompletionFilter : uint
{
    FILE_NOTIFY_CHANGE_FILE_NAME = 0x1,
    FILE_NOTIFY_CHANGE_DIR_NAME = 0x2,
    FILE_NOTIFY_CHANGE_ATTRIBUTES = 0x4,
    FILE_NOTIFY_CHANGE_SIZE = 0x8,
    FILE_NOTIFY_CHANGE_LAST_WRITE = 0x10,
    FILE_NOTIFY_CHANGE_LAST_ACCESS = 0x20,
    FILE_NOTIFY_CHANGE_CREATION = 0x40,
    FILE_NOTIFY_CHANGE_EA = 0x80,
    FILE_NOTIFY_CHANGE_SECURITY = 0x100,
    FILE_NOTIFY_CHANGE_STREAM_NAME = 0x200,
    FILE_NOTIFY_CHANGE_STREAM_SIZE = 0x400,
    FILE_NOTIFY_CHANGE_STREAM_WRITE = 0x800,
}

/// <summary>
/// Bits selecting which parts of a security descriptor a QUERY_INFO asks for.
/// </summary>
[Flags]
public enum QueryInfoRequestSecurityAttributes : uint
{
    OWNER_SECURITY_INFORMATION = 0x1,
    GROUP_SECURITY_INFORMATION = 0x2,
    DACL_SECURITY_INFORMATION = 0x4,
    SACL_SECURITY_INFORMATION = 0x8,
}
