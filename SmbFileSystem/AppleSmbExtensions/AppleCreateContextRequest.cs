using System.Buffers.Binary;
using SmbFileSystem.SmbCommands;

namespace SmbFileSystem.AppleSmbExtensions;

// See https://github.com/samba-team/samba/blob/master/source3/smbd/smb2_create.c#L2424
public record AppleCreateContextRequest : ICreateContextData
{
    public required AppleCommandCode CommandCode { get; init; }
    public required AppleQuery Query { get; init; }
    public required AppleClientServerCapabilities ClientCapabilities { get; init; }

    /// <inheritdoc cref="ICreateContextData.ToBytes"/>
    public ReadOnlyMemory<byte> ToBytes()
    {
        return ReadOnlyMemory<byte>.Empty;
    }

    /// <summary>
    /// Create an instance of the context data from the serialised bytes found in the SMB client Create Request context.
    /// </summary>
    /// <param name="bytes">The byte buffer to parse.</param>
    /// <returns>The parsed instance data.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="bytes"/> isn't large enough.</exception>
    public static AppleCreateContextRequest Parse(ReadOnlySpan<byte> bytes)
    {
        // The last field read is at offset 16, so 17 bytes covers every offset this method
        // touches.
        const int minimumLength = 17;

        if (bytes.Length < minimumLength)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes), $"Length {bytes.Length} must be at least {minimumLength} bytes");
        }

        // The command code is a little-endian uint at offset 0, the query is the byte at offset 8
        // and the capabilities are the byte at offset 16. The bytes in between are not read.
        return new AppleCreateContextRequest
        {
            CommandCode = (AppleCommandCode)BinaryPrimitives.ReadUInt32LittleEndian(bytes),
            Query = (AppleQuery)bytes[8],
            ClientCapabilities = (AppleClientServerCapabilities)bytes[16]
        };
    }
}
