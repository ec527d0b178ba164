using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

/// <summary>FLUSH: the writes reach the gateway as they come (IFileWriter has no flush), so there is nothing to do.</summary>
public class Flush : ISmbCommandExecutor<FlushRequest>
{
    /// <summary>
    /// The handle id is read from byte 8 onward. The first 8 bytes of the payload are not read.
    /// </summary>
    public FlushRequest Parse(ReadOnlyMemory<byte> requestPayload) =>
        new() { FileHandleId = SmbFileHandleId.FromBytes(requestPayload.Span[8..]) };

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, FlushRequest request) =>
        Task.FromResult<ISmbCommandResponse>(new FlushResponse());
}

public record FlushRequest : ISmbLoggable
{
    public required SmbFileHandleId FileHandleId { get; init; }

    /// <summary>
    /// The context's handle id takes precedence over the parsed one, the same rule HandleAsync uses
    /// in the other commands.
    /// </summary>
    public string Log(SmbCommandContext ctx) => $"fh: {(ctx.FileHandleId ?? FileHandleId).Guid}";
}

public record FlushResponse : ISmbCommandResponse
{
    private const ushort StructureSize = 4;

    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .Append16Bits(StructureSize)
            .Append16Bits(0) // Reserved
            .Build();
}
