/*
 * Answers the lock command without reading the request or taking any lock. Parse ignores the
 * payload, and HandleAsync always returns success with a four-byte body holding the structure size
 * and a reserved zero.
 */
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public class Lock : ISmbCommandExecutor<LockRequest>
{
	public LockRequest Parse(ReadOnlyMemory<byte> requestPayload)
	{
		return new LockRequest();
	}

	public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext ctx, LockRequest request)
	{
		return Task.FromResult<ISmbCommandResponse>(new LockResponse());
	}
}

public record LockRequest;

public record LockResponse : ISmbCommandResponse
{
	public SmbHeaderSupport.SmbStatus SmbStatus => SmbHeaderSupport.SmbStatus.STATUS_SUCCESS;

	public ReadOnlyMemory<byte> ToBytes()
	{
		return BinarySupport.BinaryBuilder.LittleEndian()
			.Append16Bits(SMB.LockResponseStructureSize)
			.Append16Bits(0) // Reserved
			.Build();
	}
}
