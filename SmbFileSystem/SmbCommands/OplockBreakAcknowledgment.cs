/*
 * StructureSize is the only first-field value the parser accepts.
 */
namespace SmbFileSystem.SmbCommands;

public record LeaseBreakAcknowledgment
{
    public const ushort StructureSize = 36;
    
    public required Guid LeaseKey { get; init; }
    public required LeaseState LeaseState { get; init; }
}
