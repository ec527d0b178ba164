/*
 * Holds the dialect numbers a client offers and logs them as a comma-separated list.
 */
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public record NegotiateRequest : ISmbLoggable
{
    public required List<ushort> Dialects { get; init; }

    public string Log(SmbCommandContext ctx)
    {
        return string.Join(", ", Dialects);
    }
}
