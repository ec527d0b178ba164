/*
 * Models the SMB2 session setup exchange. The request carries a previous session id and an NTLM
 * request. The response writes four little-endian 16-bit fields: structure size, session flags,
 * security buffer offset and security buffer length. The NTLM response bytes follow them, and the
 * response may also carry an updated command context.
 */
using SmbFileSystem.Ntlm;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public record SessionSetupRequest
{
    public ulong PreviousSessionId { init; get; }
    public NtlmPayloads.Request NtlmRequest { init; get; }
}

public record SessionSetupResponse(
    SmbHeaderSupport.SmbStatus SmbStatus)
    : ISmbCommandResponse
{
    public Smb2SessionFlags SessionFlags { init; get; } = Smb2SessionFlags.None;
    public NtlmPayloads.Response? NtlmResponse { init; get; }
    public SmbCommandContext? UpdatedContext { init; get; }

    public ReadOnlyMemory<byte> ToBytes()
    {
        var ntlmResponseBytes = NtlmResponse?.ToBytes() ?? [];
        // With no NTLM bytes the offset is 0. Otherwise 72 is the 64-byte SMB2 header plus the 8
        // fixed bytes written below, so the offset points just past them.
        var securityBufferOffset = ntlmResponseBytes.Length == 0
            ? 0
            : 72;
        return BinarySupport.BinaryBuilder.LittleEndian()
            .Append16Bits(9) // structureSize
            .Append16Bits((ushort)SessionFlags)
            .Append16Bits((ushort)securityBufferOffset)
            .Append16Bits((ushort)ntlmResponseBytes.Length)
            .AppendRawBytes(ntlmResponseBytes)
            .Build();
    }
}
