/*
 * Turns a lease break acknowledgment payload into a record and answers it with a lease break
 * response carrying the same key and state, without touching any other state.
 */
using System.Buffers.Binary;
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public class OpLockBreak : ISmbCommandExecutor<LeaseBreakAcknowledgment>
{
    /// <summary>
    /// Expects at least 28 bytes: structure size at offset 0, lease key at bytes 8 to 23, lease
    /// state at 24; a size other than 36 is rejected with STATUS_NOT_SUPPORTED, and a shorter span
    /// makes the reads throw.
    /// </summary>
    public LeaseBreakAcknowledgment Parse(ReadOnlyMemory<byte> requestPayload)
    {
        var span = requestPayload.Span;
        var requestStructureSize = BinaryPrimitives.ReadUInt16LittleEndian(span);
        
        if (requestStructureSize != LeaseBreakAcknowledgment.StructureSize)
        {
            throw new SmbException(SmbHeaderSupport.SmbStatus.STATUS_NOT_SUPPORTED);
        }

        var leaseKey = new Guid(span.Slice(8, 16));
        var leaseState = (LeaseState) BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(24));
        return new LeaseBreakAcknowledgment { LeaseKey = leaseKey, LeaseState = leaseState };
    }

    public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, LeaseBreakAcknowledgment? acknowledgment)
    {
        // A null acknowledgment is refused with STATUS_NOT_SUPPORTED.
        return acknowledgment switch
        {
            { } ack => HandleLeaseBreakAcknowledgmentAsync(ctx, ack),
            _ => throw new SmbException(SmbHeaderSupport.SmbStatus.STATUS_NOT_SUPPORTED)
        };
    }
    
    private static Task<ISmbCommandResponse> HandleLeaseBreakAcknowledgmentAsync(SmbCommandContext ctx, LeaseBreakAcknowledgment acknowledgment)
    {
        var leaseResponse = new LeaseBreakResponse
        {
            LeaseKey = acknowledgment.LeaseKey,
            LeaseState = acknowledgment.LeaseState
        };

        return Task.FromResult<ISmbCommandResponse>(leaseResponse);
    }
}
