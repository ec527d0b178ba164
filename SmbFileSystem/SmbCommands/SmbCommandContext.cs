/*
 * Per-command context carrying the connection id and cancellation token, plus optional handle,
 * session and tree ids. A set FileHandleId overrides the handle id in an IOCTL request.
 */
using System.Threading;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public record SmbCommandContext(ulong ConnectionId, CancellationToken CancellationToken = default)
{
    // ReSharper disable once UnusedAutoPropertyAccessor.Global
    public ulong ConnectionId { get; private init; } = ConnectionId;
    public SmbFileHandleId? FileHandleId { get; init; }
    public ulong? SessionId { get; init; }
    public uint? TreeId { get; init; }
    public CancellationToken CancellationToken { get; private init; } = CancellationToken;
}
