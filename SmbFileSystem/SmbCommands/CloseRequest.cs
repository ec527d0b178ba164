/*
 * Holds a close request's flags and file handle; its log line prefers the context's handle over
 * its own.
 */
namespace SmbFileSystem.SmbCommands;

public record CloseRequest : ISmbLoggable
{
    public required CloseFlags Flags { get; init; }
    public required SmbSession.SmbFileHandleId FileHandleId { get; init; }

    string ISmbLoggable.Log( SmbCommandContext ctx ) => $"fh: {(ctx.FileHandleId ?? FileHandleId).Guid}";
}
