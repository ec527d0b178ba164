using System;

namespace SmbFileSystem.DirectTcpSupport;

/// <summary>
/// Represents the header in <b>Direct TCP transport packet</b>.
/// </summary>
public static class DirectTcpHeader
{
    /// <summary>
    /// Length of the network direct TCP header.
    /// </summary>
    public const int HeaderLength = 4;

    public const uint MaxTrailerLength = 0xFFFFFF; // 16777215

    public record Header
    {
        /// <summary>
        /// The length in bytes of the SMB2 payload.
        /// </summary>
        public required int MessageLength;
    }

    /// <summary>
    /// Try to parse the network direct TCP header.
    /// </summary>
    /// <param name="networkBytes">The network direct TCP header bytes.</param>
    /// <param name="header">The parsed header object, if successful.</param>
    /// <returns>Whether the header was parsed.</returns>
    public static bool TryParse(byte[] networkBytes, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Header? header)
    {
        // The header must be exactly 4 bytes: one zero byte, then a 24-bit big-endian length.
        if (networkBytes.Length != HeaderLength)
        {
            header = null;
            return false;
        }

        // Any non-zero first byte rejects the header.
        if (networkBytes[0] != 0x00)
        {
            header = null;
            return false;
        }

        // The value is at most 0xFFFFFF, so the int cast cannot overflow. For example, 00 00 01 00
        // gives 256.
        uint length = BigEndianBytes.Read24BitUInt(networkBytes.AsSpan()[1..]);

        header = new Header
        {
            MessageLength = (int)length
        };

        return true;
    }

    /// <summary>
    /// Creates the network direct TCP header with the given <paramref name="messageLength"/> as the payload length.
    /// </summary>
    /// <param name="messageLength">The length of the SMB2 message payload.</param>
    /// <returns>The direct TCP header bytes that precede the message payload.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="messageLength"/> exceeds <see cref="BigEndianBytes.MaxValue24BitUInt"/>.</exception>
    public static ReadOnlyMemory<byte> Create(int messageLength)
    {
        // A negative length casts to a uint above the 24-bit maximum, so Write24BitUInt throws
        // ArgumentOutOfRangeException.
        var lengthBytes = BigEndianBytes.Write24BitUInt((uint)messageLength);

        // For example, 256 produces 00 00 01 00.
        return (byte[]) [0x00, ..lengthBytes];
    }
}
