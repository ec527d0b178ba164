/*
 * Builds the server's reply to an Apple create context as a little-endian byte payload. The
 * payload holds a 32-bit command code and four padding bytes, then query, server capabilities and
 * volume capabilities, each cast to a byte and written as a 64-bit field, for 32 bytes in all.
 */
using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbCommands;

namespace SmbFileSystem.AppleSmbExtensions;

public record AppleCreateContextResponse : ICreateContextData
{
    public required AppleCommandCode CommandCode { get; init; }
    public required AppleQuery Query { get; init; }
    public required AppleClientServerCapabilities ServerCapabilities { get; init; }
    public required AppleVolumeCapabilities VolumeCapabilities { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryBuilder.LittleEndian()
            .Append32Bits((uint)CommandCode)
            .AppendPadding(4)
            .Append64Bits((byte)Query)
            .Append64Bits((byte)ServerCapabilities)
            .Append64Bits((byte)VolumeCapabilities)
            .Build();
    }
}
