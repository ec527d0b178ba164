/*
 * Serializes a negotiate reply into its little-endian wire form: the chosen dialect, server
 * identity, capability flags, size limits and times, followed by an optional security buffer.
 */
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbCommands;

public record NegotiateResponse : ISmbCommandResponse
{
    /// <summary>
    /// Bit flags meant to be OR-ed into Capabilities.
    /// </summary>
    public const uint  SMB2_GLOBAL_CAP_LEASING = 0x00000002;
    public const uint  SMB2_GLOBAL_CAP_LARGE_MTU = 0x00000004;

    public ushort SecurityMode { get; init; }
    public ushort DialectRevision { get; init; }
    public Guid ServerGuid { get; init; }
    public uint Capabilities { get; init; }
    public uint MaxTransactSize { get; init; }
    public uint MaxReadSize { get; init; }
    public uint MaxWriteSize { get; init; }
    public ulong SystemTime { get; init; }
    public ulong ServerStartTime { get; init; }
    public byte[] SecurityBuffer { get; init; } = [];

    public ReadOnlyMemory<byte> ToBytes()
    {
        // The buffer length is written as a 16-bit field, so anything longer would be truncated.
        if (SecurityBuffer.Length > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(SecurityBuffer), "Security buffer is too big");
        }
        
        // The fixed fields written below take 64 bytes (2+2+2+2+16+4+4+4+4+8+8+2+2+4), so the
        // buffer follows the header at 128; an empty buffer reports offset 0 instead.
        var securityBufferOffset = SecurityBuffer.Length == 0 ? (ushort) 0 : (ushort) 128;
        
        return BinaryBuilder.LittleEndian()
            .Append16Bits(65) // StructureSize must be 65
            .Append16Bits(SecurityMode)
            .Append16Bits(DialectRevision)
            .Append16Bits(0) // No support for context
            .AppendGuid(ServerGuid)
            .Append32Bits(Capabilities)
            .Append32Bits(MaxTransactSize)
            .Append32Bits(MaxReadSize)
            .Append32Bits(MaxWriteSize)
            .Append64Bits(SystemTime)
            .Append64Bits(ServerStartTime)
            .Append16Bits(securityBufferOffset) // 64-byte header plus the 64 bytes we sent so far, that's where SecurityBuffer starts
            .Append16Bits((ushort) SecurityBuffer.Length)
            .Append32Bits(0) // no support for context list
            .AppendRawBytes(SecurityBuffer)
            .Build();
    }
}
