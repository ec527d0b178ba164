/*
 * Holds the fields parsed from a read request and formats a log line, using the context's handle
 * id when one is set.
 */
namespace SmbFileSystem.SmbCommands;

using SmbFileSystem.SmbSession;

public record ReadRequest : ISmbLoggable
{
    public required uint Length { get; init; }

    public required ulong Offset { get; init; }

    public required SmbFileHandleId FileHandleId { get; init; }

    public required uint MinimumCount { get; init; }

    public string Log(SmbCommandContext ctx) =>
        $"fh: {(ctx.FileHandleId ?? this.FileHandleId).Guid}, off: {this.Offset}, len: {this.Length}";
}
