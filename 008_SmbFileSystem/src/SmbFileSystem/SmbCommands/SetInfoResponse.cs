using System.Diagnostics.CodeAnalysis;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public record SetInfoResponse : ISmbCommandResponse
{
    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryBuilder.LittleEndian()
            .Append16Bits(structureSize: 2)
            .Build();
    }
}
