/*
 * Wire values used in SMB2 headers: NTSTATUS codes, command codes, the SMB1 and SMB2 protocol ids
 * and header flags. There is also the contract for random 32- and 64-bit ids. The enums'
 * underlying types match the widths of the header fields.
 */
namespace SmbFileSystem.SmbHeaderSupport;

/// <summary>NTSTATUS values the server answers with (MS-ERREF 2.3).</summary>
public enum SmbStatus : uint
{
    STATUS_SUCCESS = 0x00000000,
    /// <summary>
    /// Sent in an interim response when a request will complete later.
    /// </summary>
    STATUS_PENDING = 0x00000103,
    STATUS_NOTIFY_CLEANUP = 0x0000010B,
    STATUS_NOTIFY_ENUM_DIR = 0x0000010C,
    STATUS_NO_MORE_FILES = 0x80000006,
    STATUS_UNSUCCESSFUL = 0xC0000001,
    STATUS_INVALID_HANDLE = 0xC0000008,
    STATUS_INVALID_PARAMETER = 0xC000000D,
    STATUS_NO_SUCH_FILE = 0xC000000F,
    STATUS_END_OF_FILE = 0xC0000011,
    STATUS_MORE_PROCESSING_REQUIRED = 0xC0000016,
    STATUS_ACCESS_DENIED = 0xC0000022,
    STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034,
    STATUS_OBJECT_NAME_COLLISION = 0xC0000035,
    STATUS_OBJECT_PATH_INVALID = 0xC0000039,
    STATUS_NOT_SUPPORTED = 0xC00000BB,
    STATUS_BAD_NETWORK_NAME = 0xC00000CC,
    STATUS_DIRECTORY_NOT_EMPTY = 0xC0000101,
    STATUS_NAME_TOO_LONG = 0xC0000106,
    STATUS_NOT_FOUND = 0xC0000225,
    STATUS_RETRY = 0xC000022D,
}

/// <summary>SMB2 commands (MS-SMB2 2.2.1). ushort: SmbHeader.TryParse filters on the underlying values.</summary>
public enum SmbCommandType : ushort
{
    NEGOTIATE = 0x00,
    SESSION_SETUP = 0x01,
    LOGOFF = 0x02,
    TREE_CONNECT = 0x03,
    TREE_DISCONNECT = 0x04,
    CREATE = 0x05,
    CLOSE = 0x06,
    FLUSH = 0x07,
    READ = 0x08,
    WRITE = 0x09,
    LOCK = 0x0A,
    IOCTL = 0x0B,
    CANCEL = 0x0C,
    ECHO = 0x0D,
    QUERY_DIRECTORY = 0x0E,
    CHANGE_NOTIFY = 0x0F,
    QUERY_INFO = 0x10,
    SET_INFO = 0x11,
    OPLOCK_BREAK = 0x12,
}

/// <summary>
/// Only the SMB1 NEGOTIATE command code is named.
/// </summary>
public enum SmbCommandTypeV1 : byte
{
    NEGOTIATE = 0x72,
}

/// <summary>
/// Compared with the first four message bytes read as a little-endian uint; the two ids differ only
/// in the lowest byte.
/// </summary>
public enum SmbProtocolId : uint
{
    Smb1 = 0x424D53FF,
    Smb2 = 0x424D53FE,
}

[Flags]
public enum SmbHeaderFlags : uint
{
    SMB2_FLAGS_NONE = 0x0,
    /// <summary>
    /// Set on messages going from server to client.
    /// </summary>
    SMB2_FLAGS_SERVER_TO_REDIR = 0x1,
    SMB2_FLAGS_ASYNC_COMMAND = 0x2,
}

/// <summary>
/// Source of random 32- and 64-bit values.
/// </summary>
public interface IRandomIdGenerator
{
    uint Generate32Bits();
    ulong Generate64Bits();
}
