/*
 * Serializes the set-info response as a single little-endian 16-bit value, 2, with no other
 * fields.
 */
using System.Diagnostics.CodeAnalysis;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public record SetInfoResponse : ISmbCommandResponse
{
    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryBuilder.LittleEndian()
            .Append16Bits(2)
            .Build();
    }
}
