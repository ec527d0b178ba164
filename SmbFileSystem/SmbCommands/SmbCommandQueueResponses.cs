/*
 * Records what running a request's commands produced: one entry per command, grouped with the
 * request they came from.
 */
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem.SmbCommands;

public record SmbCommandResponseEntry
{
    public required SmbCommandContext UpdatedContext { get; init; }
    public required SmbHeader RequestHeader { get; init; }
    /// <summary>
    /// In entries built by SmbCommandQueues, Exception is set only when the command threw, and
    /// ResponseMessage is then null.
    /// </summary>
    public required SmbResponseMessage? ResponseMessage { get; init; }
    public required Exception? Exception { get; init; }
}

public record SmbCommandQueueResponse
{
    public required ISmbRequest SmbRequest { get; init; }
    public required List<SmbCommandResponseEntry> Responses { get; init; }
}
