/*
 * Handles session logoff. The request body is ignored, and the reply carries a copy of the context
 * with SessionId and TreeId reset to 0 for the caller to adopt.
 */
namespace SmbFileSystem.SmbCommands;

using SmbFileSystem.BinarySupport;

public class SessionLogoff : ISmbCommandExecutor<SessionLogoffRequest>, ISmbCommandParse<SessionLogoffRequest>
{
    public SessionLogoffRequest Parse(ReadOnlyMemory<byte> requestPayload) => new();

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, SessionLogoffRequest request) =>
        Task.FromResult<ISmbCommandResponse>(new SessionLogoffResponse
        {
            UpdatedContext = ctx with
            {
                SessionId = 0,
                TreeId = 0
            }
        });
}

public record SessionLogoffRequest;

public record SessionLogoffResponse : ISmbCommandResponse
{
    private const ushort StructureSize = 4;

    public SmbCommandContext UpdatedContext { get; init; }

    /// <summary>
    /// Produces a 4-byte body: structure size 4 and a zero reserved field.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .Append16Bits(SessionLogoffResponse.StructureSize)
            .Append16Bits(0)
            .Build();
}
