using System;
using System.Buffers.Binary;
using System.Linq;

namespace SmbFileSystem.DirectTcpSupport;

public static class BigEndianBytes
{
    /// <summary>
    /// Reads a big-endian 24-bit unsigned integer from a byte span.
    /// </summary>
    /// <param name="bytes">The byte span containing the big-endian 24-bit uint as bytes.</param>
    /// <returns>The converted 32-bit unsigned integer.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="bytes"/> isn't large enough.</exception>
    public static uint Read24BitUInt(ReadOnlySpan<byte> bytes)
    {
        // Any bytes past the third are ignored, because only the first four bytes of the padded
        // array are read.
        RequireByteLength(bytes, 3);

        // 8 + 24 = 32 bits
        byte[] padded = [0x00, ..bytes];

        // For example, 01 02 03 is padded to 00 01 02 03, which reads as 0x010203 = 66051.
        return BinaryPrimitives.ReadUInt32BigEndian(padded);
    }

    /// <summary>
    /// Writes an unsigned integer as big-endian 24-bit bytes.
    /// </summary>
    /// <param name="value">The 32-bit unsigned integer to convert.</param>
    /// <returns>A byte array containing the big-endian 24-bit uint as bytes.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> exceeds <see cref="MaxValue24BitUInt"/>.</exception>
    public static byte[] Write24BitUInt(uint value)
    {
        // After this check the top byte of the 32-bit value is always zero.
        if (value > MaxValue24BitUInt)
        {
            throw new ArgumentOutOfRangeException(nameof(value), $"24-bit uint must be in the range 0 - {MaxValue24BitUInt} (got {value})");
        }

        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);

        // Drops that zero high byte. For example, 66051 becomes 00 01 02 03 and then 01 02 03.
        return bytes[1..];
    }

    private static void RequireByteLength(ReadOnlySpan<byte> bytes, int length)
    {
        if (bytes.Length < length)
        {
            // The helper does not know the caller's parameter name, so paramName is left null.
            throw new ArgumentOutOfRangeException(paramName : null, $"Length {bytes.Length} must be at least {length} bytes");
        }
    }

    /// <summary>
    /// Evaluates to 0xFFFFFF = 16777215, which is the same value as
    /// DirectTcpHeader.MaxTrailerLength.
    /// </summary>
    public static readonly uint MaxValue24BitUInt = Read24BitUInt([0xff, 0xff, 0xff]);
}
