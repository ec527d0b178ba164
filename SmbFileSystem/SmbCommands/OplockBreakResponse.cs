/*
 * Writes a 36-byte lease break response, with the key at offset 8 and the state at offset 24, the
 * same offsets the parser reads.
 */
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public record LeaseBreakResponse : IOplockBreakResponse
{
    public required Guid LeaseKey { get; init; }
    public required LeaseState LeaseState { get; init; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        return BinaryBuilder.LittleEndian()
            .Append16Bits(36)
            .AppendPadding(2)
            .AppendPadding(4)
            .AppendGuid(LeaseKey)
            .Append32Bits((uint) LeaseState)
            .AppendPadding(8)
            .Build();
    }
}
