/*
 * Bundles one incoming SMB request with its parsed commands and the context those commands start
 * from.
 */
using SmbFileSystem.SmbHeaderSupport;

namespace SmbFileSystem.SmbCommands;

public record SmbCommandQueueRequest
{
    public required SmbCommandContext SmbCommandContext { get; init; }
    public required ISmbRequest SmbRequest { get; init; }
    public required List<ISmbCommand> Commands { get; init; }

    public IDisposable? QueueReference { get; set; }
}
