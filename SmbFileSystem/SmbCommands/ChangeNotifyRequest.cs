/*
 * Holds the decoded change-notify fields and logs the handle id, taking the context's handle
 * before the payload's.
 */
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public record ChangeNotifyRequest : ISmbLoggable
{
    public required bool WatchTree { get; init; }
    public required uint OutputBufferLength { get; init; }
    public required SmbFileHandleId FileHandleId { get; init; }
    public required ChangeNotifyCompletionFilter CompletionFilter { get; init; }

    public string Log(SmbCommandContext ctx)
    {
        return
            $"fh: {ctx.FileHandleId?.Guid ?? FileHandleId.Guid}, {CompletionFilter}";
    }
}
