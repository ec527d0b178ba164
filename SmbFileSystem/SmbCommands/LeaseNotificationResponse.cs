/*
 * Serializes a lease break notification into its little-endian wire body: the structure size, a
 * zero 16-bit field, a 32-bit 1, the 16-byte lease key, the current and new lease states, then
 * three zero 32-bit fields.
 */
using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem.SmbCommands;

public record LeaseBreakNotificationResponse
{
	public required Guid LeaseKey { get; init; }
	public required LeaseState CurrentLeaseState { get; init; }
	public required LeaseState NewLeaseState { get; init; }

	public ReadOnlyMemory<byte> ToBytes()
	{
		return BinaryBuilder.LittleEndian()
			.Append16Bits(SMB.LeaseBreakNotificationStructureSize)
			.Append16Bits(0)
			.Append32Bits(1u)
			.AppendGuid(LeaseKey)
			.Append32Bits((uint)CurrentLeaseState)
			.Append32Bits((uint)NewLeaseState)
			.Append32Bits(0u)
			.Append32Bits(0u)
			.Append32Bits(0u)
			.Build();
	}

	public string Log => $"key: {LeaseKey}";
}
