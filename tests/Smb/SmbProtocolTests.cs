/*
 * Tests SMB message handling without a network: SmbHeader round-trips and rejections, and
 * SessionSetup's answers to raw and SPNEGO-wrapped NTLM tokens. Security buffers are built by hand
 * with the small DER encoder Der, then SessionSetupWithFlagsAsync wraps each one in a
 * SESSION_SETUP request body and runs it through a fresh SessionSetup's Parse and HandleAsync. The
 * response body is cut back to its status, session flags and security blob. Content peels DER
 * layers off replies, and AssertChallenge checks the NTLM CHALLENGE inside.
 */
using System.Buffers.Binary;
using DateTimeSupport;
using SmbFileSystem.Ntlm;
using SmbFileSystem.SmbCommands;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSupport;
using Xunit;

namespace Tests.Smb;

public class SmbProtocolTests
{
    /// <summary>
    /// The full DER element, tag and length included, so it can be sent in mechTypes and compared
    /// byte for byte with the reply's supportedMech.
    /// </summary>
    private static readonly byte[] NtlmSspOid = [0x06, 0x0A, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A];

    [Fact]
    public void SmbHeader_ReadsSmb2AndSmb1Negotiate_AndRejectsUnknownCommandsAndProtocols()
    {
        var header = new SmbHeader
        {
            SmbProtocolId = SmbProtocolId.Smb2, CreditCharge = 1, Status = SmbStatus.STATUS_SUCCESS,
            CommandType = SmbCommandType.OPLOCK_BREAK, Credits = 31, Flags = SmbHeaderFlags.SMB2_FLAGS_NONE,
            NextCommand = 0, MessageId = 7, TreeId = 5, SessionId = 9,
        };
        // The 64-byte header keeps its command as a little-endian ushort at offset 12, which the
        // next lines overwrite.
        var bytes = header.ToBytes().ToArray();
        Assert.True(SmbHeader.TryParse(bytes, out var parsed));
        Assert.Equal(header, parsed);

        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(12), 0x13); // past OPLOCK_BREAK
        // OPLOCK_BREAK is 0x12, the last SMB2 command, so 0x13 must fail to parse.
        Assert.False(SmbHeader.TryParse(bytes, out _));
        // 64 zero bytes carry no protocol id and are refused.
        Assert.False(SmbHeader.TryParse(new byte[64], out _));

        byte[] smb1Negotiate = [0xFF, (byte)'S', (byte)'M', (byte)'B', 0x72, .. new byte[59]];
        // The SMB1 command byte 0x72 at offset 4 reads as NEGOTIATE under the Smb1 protocol id.
        Assert.True(SmbHeader.TryParse(smb1Negotiate, out var v1));
        Assert.Equal((SmbProtocolId.Smb1, SmbCommandType.NEGOTIATE), (v1.SmbProtocolId, v1.CommandType));
    }

    [Fact]
    public async Task SessionSetup_AnswersRawNtlmNegotiateWithRawChallenge()
    {
        // A bare NTLM NEGOTIATE with no GSS wrapping; MORE_PROCESSING_REQUIRED asks the client for
        // another round.
        var (status, blob) = await SessionSetupAsync(NtlmNegotiate());

        Assert.Equal(SmbStatus.STATUS_MORE_PROCESSING_REQUIRED, status);
        AssertChallenge(blob);
    }

    [Fact]
    public async Task SessionSetup_AnswersSpnegoNegotiateWithNegTokenRespAroundChallenge()
    {
        // GSS-API InitialContextToken: SPNEGO OID, negTokenInit { mechTypes [NTLMSSP], mechToken NEGOTIATE }
        var init = Der(0xA0, Der(0x30, [.. Der(0xA0, Der(0x30, NtlmSspOid)), .. Der(0xA2, Der(0x04, NtlmNegotiate()))]));
        // The outer 0x60 element holds the mechanism OID element followed by the negTokenInit
        // built above.
        var (status, blob) = await SessionSetupAsync(Der(0x60, [0x06, 0x06, 0x2B, 0x06, 0x01, 0x05, 0x05, 0x02, .. init]));

        Assert.Equal(SmbStatus.STATUS_MORE_PROCESSING_REQUIRED, status);
        Assert.Equal(0xA1, blob[0]); // negTokenResp
        // Two Content calls strip the 0xA1 choice tag and its SEQUENCE, leaving the negTokenResp
        // fields in order.
        var sequence = Content(Content(blob));
        Assert.Equal<byte>([0xA0, 0x03, 0x0A, 0x01, 0x01], sequence[..5]); // negState accept-incomplete
        Assert.Equal<byte>([0xA1, 0x0C, .. NtlmSspOid], sequence[5..19]); // supportedMech NTLMSSP
        Assert.Equal(0xA2, sequence[19]); // responseToken
        // Two more Content calls strip the [2] tag and the OCTET STRING around the NTLM challenge.
        AssertChallenge(Content(Content(sequence[19..])));
    }

    [Fact]
    public async Task SessionSetup_AuthenticateInSpnegoGivesGuestSession_AndUnreadableBufferIsAnswered()
    {
        // The AUTHENTICATE message is a signature, type 3 and then 64 zero bytes, so every field
        // offset and length in it is zero.
        var authenticate = "NTLMSSP\0"u8.ToArray().Concat(new byte[] { 3, 0, 0, 0 }).Concat(new byte[64]).ToArray();
        // Wrapped as negTokenResp holding only a responseToken.
        var (status, blob, flags) = await SessionSetupWithFlagsAsync(Der(0xA1, Der(0x30, Der(0xA2, Der(0x04, authenticate)))));
        Assert.Equal((SmbStatus.STATUS_SUCCESS, Smb2SessionFlags.IsGuest), (status, flags));
        // A guest success carries a zero-length blob, which the helper returns as an empty array.
        Assert.Empty(blob);

        // 0x85 claims five long-form length bytes that the buffer lacks; SessionSetup throws an
        // SmbException carrying NOT_SUPPORTED instead of returning a response.
        var error = await Assert.ThrowsAsync<SmbException>(() => SessionSetupAsync([0xA1, 0x85, 0x30]));
        Assert.Equal(SmbStatus.STATUS_NOT_SUPPORTED, error.Status);
    }

    private static byte[] NtlmNegotiate()
    {
        // The 40 bytes are the signature, the type at 8, the flags at 12, then zeroed domain,
        // workstation and version fields.
        var message = new byte[40];
        "NTLMSSP\0"u8.CopyTo(message);
        message[8] = 1;
        // Unicode, RequestTarget, NTLM, AlwaysSign, ExtendedSessionSecurity, Version, 128, KeyExchange, 56
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(12), 0xE2088205);
        return message;
    }

    private static void AssertChallenge(byte[] challenge)
    {
        Assert.Equal("NTLMSSP\0"u8.ToArray(), challenge[..8]);
        // Type 2 is CHALLENGE; its flags sit at offset 20, after the signature, the type and the
        // 8-byte target-name fields.
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(challenge.AsSpan(8)));
        // Unicode, NTLM, TargetTypeServer, TargetInfo + the client's RequestTarget, AlwaysSign, ESS, Version, 128, KeyExchange, 56
        Assert.Equal(0xE28A8205u, BinaryPrimitives.ReadUInt32LittleEndian(challenge.AsSpan(20)));
        var targetInfoLength = BinaryPrimitives.ReadUInt16LittleEndian(challenge.AsSpan(40));
        var targetInfoOffset = BinaryPrimitives.ReadInt32LittleEndian(challenge.AsSpan(44));
        // Target info must end exactly at the end of the message.
        Assert.Equal(challenge.Length, targetInfoOffset + targetInfoLength);

        var avIds = new List<ushort>();
        // Each AV pair is a 2-byte id and a 2-byte length followed by that many bytes; the loop
        // steps 4 + length and stops after recording the id-0 terminator. For example, an id-2
        // pair of length 12 advances 16 bytes.
        for (var pair = challenge.AsSpan(targetInfoOffset); ; pair = pair[(4 + BinaryPrimitives.ReadUInt16LittleEndian(pair[2..]))..])
        {
            avIds.Add(BinaryPrimitives.ReadUInt16LittleEndian(pair));
            if (avIds[^1] == 0) break;
        }
        Assert.Equal<ushort>([2, 1, 4, 3, 7, 0], avIds); // NbDomain, NbComputer, DnsDomain, DnsComputer, Timestamp, EOL
    }

    private static async Task<(SmbStatus, byte[])> SessionSetupAsync(byte[] securityBuffer)
    {
        var (status, blob, _) = await SessionSetupWithFlagsAsync(securityBuffer);
        return (status, blob);
    }

    /// <summary>A SESSION_SETUP request body (MS-SMB2 2.2.5) through SessionSetup's parse and handling.</summary>
    private static async Task<(SmbStatus, byte[], Smb2SessionFlags)> SessionSetupWithFlagsAsync(byte[] securityBuffer)
    {
        var payload = new byte[24 + securityBuffer.Length];
        // StructureSize 25 goes at offset 0; SecurityBufferOffset at 12 counts from the SMB2
        // header start, so 64 + 24 points at the buffer copied to payload offset 24.
        BinaryPrimitives.WriteUInt16LittleEndian(payload, 25);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(12), 64 + 24);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(14), (ushort)securityBuffer.Length);
        securityBuffer.CopyTo(payload, 24);

        // A new SessionSetup on each call, so no state carries between tests.
        var sessionSetup = new SessionSetup(SystemTimeSource.Instance, new RandomIdGenerator());
        var response = await sessionSetup.HandleAsync(new SmbCommandContext(1), sessionSetup.Parse(payload));
        var body = response.ToBytes().ToArray();
        // The response body has SessionFlags at 2, the blob offset at 4, the blob length at 6 and
        // the blob from 8; the offset, counted from the header, is 72 (64 + 8) when a blob is
        // present and 0 when it is not.
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(4));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6));
        Assert.Equal(length == 0 ? 0 : 72, offset);
        return (response.SmbStatus, body[8..(8 + length)], (Smb2SessionFlags)BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2)));
    }

    /// <summary>
    /// Uses a short-form length below 128 and otherwise 0x82 with a two-byte big-endian length,
    /// which covers every size these tests build.
    /// </summary>
    private static byte[] Der(byte tag, byte[] content) => content.Length < 0x80
        ? [tag, (byte)content.Length, .. content]
        : [tag, 0x82, (byte)(content.Length >> 8), (byte)content.Length, .. content];

    /// <summary>The content of the DER element at the start of <paramref name="element"/>.</summary>
    private static byte[] Content(byte[] element) => element[1] switch
    {
        < 0x80 => element[2..(2 + element[1])],
        0x81 => element[3..(3 + element[2])],
        _ => element[4..(4 + (element[2] << 8 | element[3]))],
    };
}
