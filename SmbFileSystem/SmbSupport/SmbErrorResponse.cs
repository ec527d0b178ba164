/*
 * Holds one shared, fixed eight-byte body for SMB error responses.
 */
namespace SmbFileSystem.SmbSupport;

public static class SmbErrorResponse
{
    public static readonly byte[] Bytes = [0x09, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
}
