/*
 * Reads exactly length bytes from a stream, or returns null if the stream ends first. It loops
 * because one ReadAsync call may return fewer bytes than requested.
 */
using System.Buffers;
using System.Numerics;

namespace SmbFileSystem.DirectTcpSupport;

public static class StreamSupport
{
    public static async Task<byte[]?> TryReadBytesAsync(this Stream stream, int length, ArrayPool<byte>? pool = null, CancellationToken cancellationToken = default)
    {
        // A rented array can be longer than length, and only its first length bytes are filled. On
        // success it goes to the caller without being returned to the pool.
        var bytes = pool?.Rent(length) ?? new byte[length];
        var totalBytesRead = 0;

        while (totalBytesRead < length)
        {
            var bytesRemaining = length - totalBytesRead;
            var bytesRead = 0;

            try
            {
                bytesRead = await stream.ReadAsync(bytes.AsMemory(totalBytesRead, bytesRemaining), cancellationToken);
            }
            catch (IOException)
            {
                // Ignore
            }

            // Zero bytes read, which also happens after a caught IOException, ends the read and
            // returns null.
            if (bytesRead == 0)
            {
                pool?.Return(bytes);
                return null;
            }

            totalBytesRead += bytesRead;
        }

        return bytes;
    }
}
