/*
 * Handles an SMB2 tree disconnect by clearing the tree id in the session context and replying with
 * a fixed four-byte body.
 */
using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem.SmbCommands;

public class TreeDisconnect : ISmbCommandExecutor<TreeDisconnectRequest>, ISmbCommandParse<TreeDisconnectRequest>
{
    /// <summary>
    /// The request has no fields, so the payload is ignored.
    /// </summary>
    public TreeDisconnectRequest Parse(ReadOnlyMemory<byte> requestPayload)
    {
        return new TreeDisconnectRequest();
    }

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, TreeDisconnectRequest request)
    {
        // TreeId is reset to 0 in a copy of the context, and every other context value is kept.
        return
            Task.FromResult<ISmbCommandResponse>(new TreeDisconnectResponse
                { UpdatedContext = ctx with { TreeId = 0 } });
    }
}

public record TreeDisconnectRequest;

public record TreeDisconnectResponse : ISmbCommandResponse
{
    private const ushort StructureSize = 4;

    public SmbCommandContext? UpdatedContext { get; init; } = null;

    public ReadOnlyMemory<byte> ToBytes()
    {
        // Two 16-bit fields give 4 bytes, equal to StructureSize.
        return BinaryBuilder.LittleEndian()
            .Append16Bits(StructureSize) // structure size
            .Append16Bits(0) // reserved
            .Build();
    }
}
