/*
 * ECHO carries no data either way: Parse ignores the payload, and every request gets the same
 * 4-byte response of StructureSize 4 and a reserved zero.
 */
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public class Echo : ISmbCommandExecutor<EchoRequest>
{
    public EchoRequest Parse(ReadOnlyMemory<byte> requestPayload) => new();

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, EchoRequest request) =>
        Task.FromResult<ISmbCommandResponse>(new EchoResponse());
}

public record EchoRequest;

public record EchoResponse : ISmbCommandResponse
{
    private const ushort StructureSize = 4;

    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .Append16Bits(StructureSize)
            .Append16Bits(0) // Reserved
            .Build();
}
