/*
 * Reads the SESSION_SETUP security buffer into a Request holding the NTLM message type, whether
 * SPNEGO wrapped it, and the client's NEGOTIATE flags, and builds the CHALLENGE reply as a
 * Response. Request.Parse unwraps SPNEGO with the small DER reader TryReadTlv. BuildChallenge lays
 * out the CHALLENGE with a fresh random server challenge and a list of target info pairs.
 * Response.ToBytes then wraps it in a negTokenResp built with Der, but only when the request was
 * itself SPNEGO. No state is shared beyond the static readonly constants.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DateTimeSupport;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.Ntlm;

/// <summary>
/// The NTLM messages of SESSION_SETUP (MS-NLMP 2.2.1), either raw NTLMSSP (as macOS sends them) or inside SPNEGO
/// (RFC 4178, as Samba's smbclient sends them); a reply takes the form of its request. Nothing is verified: every
/// session is a guest session.
/// </summary>
public static class NtlmPayloads
{
    /// <summary>
    /// Values of the 4-byte MessageType field that follows the 8-byte signature.
    /// </summary>
    public enum MessageType : uint
    {
        Negotiate = 1,
        Challenge = 2,
        Authenticate = 3,
    }

    /// <summary>
    /// Each member is either always set in the CHALLENGE or copied there only when the client's
    /// NEGOTIATE carried it.
    /// </summary>
    [Flags]
    internal enum NegotiateFlags : uint
    {
        Unicode = 0x00000001,
        RequestTarget = 0x00000004,
        Ntlm = 0x00000200,
        AlwaysSign = 0x00008000,
        TargetTypeServer = 0x00020000,
        ExtendedSessionSecurity = 0x00080000,
        TargetInfo = 0x00800000,
        Version = 0x02000000,
        Negotiate128 = 0x20000000,
        KeyExchange = 0x40000000,
        Negotiate56 = 0x80000000,
    }

    /// <summary>
    /// AV_PAIR ids for the TargetInfo list; EndOfList, with no value, must come last.
    /// </summary>
    private enum AvId : ushort
    {
        EndOfList = 0,
        NbComputerName = 1,
        NbDomainName = 2,
        DnsComputerName = 3,
        DnsDomainName = 4,
        Timestamp = 7,
    }

    /// <summary>
    /// The first 8 bytes of every NTLM message; a buffer that does not start with them is treated
    /// as SPNEGO.
    /// </summary>
    private static readonly byte[] Signature = "NTLMSSP\0"u8.ToArray();

    // 1.3.6.1.4.1.311.2.2.10, the NTLMSSP mechanism
    private static readonly byte[] NtlmSspOid = [0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A];

    /// <summary>
    /// DER tags read or written here; 0xA0 | n is the context tag [n] inside a negotiation token.
    /// </summary>
    private const byte GssApplicationTag = 0x60;
    private const byte NegTokenInitTag = 0xA0;
    private const byte NegTokenRespTag = 0xA1;
    private const byte SequenceTag = 0x30;
    private const byte OctetStringTag = 0x04;
    private const byte OidTag = 0x06;
    private const byte EnumeratedTag = 0x0A;
    /// <summary>
    /// The negState value meaning the exchange continues, since an AUTHENTICATE must still follow
    /// the CHALLENGE.
    /// </summary>
    private const byte AcceptIncomplete = 1;

    public class Request
    {
        /// <summary>The NTLM message type; 0 when the buffer holds no NTLM message.</summary>
        public MessageType MessageType { get; }

        /// <summary>
        /// True whenever the buffer did not start with the NTLM signature, even when unwrapping
        /// then failed; the reply copies this form.
        /// </summary>
        public bool IsSpnego { get; }

        /// <summary>
        /// Filled only for a NEGOTIATE of at least 16 bytes; 0 otherwise.
        /// </summary>
        internal NegotiateFlags Flags { get; }

        private Request(MessageType messageType, bool isSpnego, NegotiateFlags flags)
        {
            MessageType = messageType;
            IsSpnego = isSpnego;
            Flags = flags;
        }

        /// <summary>Reads raw NTLMSSP, SPNEGO negTokenInit (GSS-API framed) or negTokenResp; never throws.</summary>
        public static Request Parse(byte[] securityBuffer)
        {
            ReadOnlySpan<byte> buffer = securityBuffer;
            var isSpnego = !buffer.StartsWith(Signature);
            if (isSpnego && !TryGetSpnegoMechToken(buffer, out buffer))
            {
                // Type 0 tells the caller that no NTLM message was found.
                return new Request(0, true, 0);
            }

            // Also rejects a SPNEGO mechToken that is not NTLMSSP; 12 bytes are the 8-byte
            // signature plus the 4-byte type.
            if (!buffer.StartsWith(Signature) || buffer.Length < 12)
            {
                return new Request(0, isSpnego, 0);
            }

            var messageType = (MessageType)BinaryPrimitives.ReadUInt32LittleEndian(buffer[8..]);
            // Only a NEGOTIATE has its flags at offset 12; the other message types keep different
            // fields there.
            var flags = messageType == MessageType.Negotiate && buffer.Length >= 16
                ? (NegotiateFlags)BinaryPrimitives.ReadUInt32LittleEndian(buffer[12..])
                : 0;
            return new Request(messageType, isSpnego, flags);
        }

        /// <summary>
        /// Walks the optional GSS-API framing, then the negotiation token, its SEQUENCE and the [2]
        /// field, to the OCTET STRING inside; mechToken is a slice of the input, and any mismatch
        /// gives false.
        /// </summary>
        private static bool TryGetSpnegoMechToken(ReadOnlySpan<byte> buffer, out ReadOnlySpan<byte> mechToken)
        {
            mechToken = default;
            if (!TryReadTlv(buffer, out var tag, out var token, out _))
            {
                return false;
            }

            int tokenField;
            if (tag == GssApplicationTag)
            {
                // thisMech OID, then the negTokenInit whose [2] is the mechToken
                if (!TryReadTlv(token, out var oidTag, out _, out var innerToken) || oidTag != OidTag
                    || !TryReadTlv(innerToken, out tag, out token, out _) || tag != NegTokenInitTag)
                {
                    return false;
                }

                // In a negTokenInit, [0] is mechTypes, [1] reqFlags and [2] the mechToken.
                tokenField = 2;
            }
            else if (tag == NegTokenRespTag)
            {
                tokenField = 2; // responseToken
            }
            else
            {
                return false;
            }

            if (!TryReadTlv(token, out tag, out var sequence, out _) || tag != SequenceTag)
            {
                return false;
            }

            // Each pass takes one field and leaves the rest as the new sequence; with fields [0],
            // [1], [2] the third pass matches.
            while (TryReadTlv(sequence, out tag, out var field, out sequence))
            {
                if (tag == (0xA0 | tokenField))
                {
                    // The first [2] field decides; if it is not an OCTET STRING the search ends
                    // with false.
                    return TryReadTlv(field, out tag, out mechToken, out _) && tag == OctetStringTag;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the finished NTLM bytes and whether ToBytes must wrap them in SPNEGO.
    /// </summary>
    public class Response
    {
        private readonly byte[] _ntlmMessage;
        private readonly bool _isSpnego;

        private Response(byte[] ntlmMessage, bool isSpnego)
        {
            _ntlmMessage = ntlmMessage;
            _isSpnego = isSpnego;
        }

        /// <summary>The CHALLENGE answering a NEGOTIATE, in the form (raw or SPNEGO) of the request.</summary>
        public static Response BuildChallenge(ITimeSource timeSource, Request request)
        {
            // Echoed only when the client asked: a NEGOTIATE with Unicode, ESS and Version gives
            // Unicode, Ntlm, TargetInfo, TargetTypeServer, ESS and Version.
            const NegotiateFlags fromClient = NegotiateFlags.RequestTarget | NegotiateFlags.ExtendedSessionSecurity
                | NegotiateFlags.AlwaysSign | NegotiateFlags.Version | NegotiateFlags.Negotiate128
                | NegotiateFlags.KeyExchange | NegotiateFlags.Negotiate56;
            var flags = NegotiateFlags.Unicode | NegotiateFlags.Ntlm | NegotiateFlags.TargetInfo
                | NegotiateFlags.TargetTypeServer | (request.Flags & fromClient);

            var computerName = Environment.MachineName;
            // NetBIOS names hold at most 15 characters: "WORKSTATION-LONG-NAME" becomes
            // "WORKSTATION-LON".
            var netBiosName = computerName.ToUpperInvariant()[..Math.Min(15, computerName.Length)];
            var dnsName = computerName.ToLowerInvariant();
            // UTF-16LE, 2 bytes per character: "HOST" takes 8 bytes.
            var targetName = Encoding.Unicode.GetBytes(netBiosName);
            var targetInfo = BinaryBuilder.LittleEndian();
            // Each pair is a 2-byte id, a 2-byte byte length and the value, appended in call
            // order.
            void AddAvPair(AvId id, byte[] value) =>
                targetInfo.Append16Bits((ushort)id).Append16Bits((ushort)value.Length).AppendRawBytes(value);
            // The computer name also stands in as the domain name, in both NetBIOS and DNS form.
            AddAvPair(AvId.NbDomainName, Encoding.Unicode.GetBytes(netBiosName));
            AddAvPair(AvId.NbComputerName, Encoding.Unicode.GetBytes(netBiosName));
            AddAvPair(AvId.DnsDomainName, Encoding.Unicode.GetBytes(dnsName));
            AddAvPair(AvId.DnsComputerName, Encoding.Unicode.GetBytes(dnsName));
            // An 8-byte little-endian value from the time source, so the timestamp follows the
            // injected clock.
            AddAvPair(AvId.Timestamp, BinaryBuilder.LittleEndian().Append64Bits(timeSource.UtcNow().ToFileTimeUlong()).Build());
            AddAvPair(AvId.EndOfList, []);
            var targetInfoBytes = targetInfo.Build();

            // Size of the fixed part: signature 8, type 4, TargetName fields 8, flags 4, challenge
            // 8, reserved 8, TargetInfo fields 8, version 8.
            const uint payloadOffset = 56;
            // The payload follows the fixed part in the same order the offsets give: with "HOST"
            // the target name sits at 56 and the target info at 64.
            var message = BinaryBuilder.LittleEndian()
                .AppendRawBytes(Signature)
                .Append32Bits((uint)MessageType.Challenge)
                .Append16Bits((ushort)targetName.Length).Append16Bits((ushort)targetName.Length).Append32Bits(payloadOffset)
                .Append32Bits((uint)flags)
                .AppendRawBytes(RandomNumberGenerator.GetBytes(8)) // ServerChallenge
                .AppendPadding(8) // Reserved
                .Append16Bits((ushort)targetInfoBytes.Length).Append16Bits((ushort)targetInfoBytes.Length)
                .Append32Bits(payloadOffset + (uint)targetName.Length)
                // Version: ProductMajorVersion 10, NTLMSSP_REVISION_W2K3
                .AppendRawBytes(flags.HasFlag(NegotiateFlags.Version) ? [10, 0, 0, 0, 0, 0, 0, 0x0F] : new byte[8])
                .AppendRawBytes(targetName)
                .AppendRawBytes(targetInfoBytes)
                .Build();
            return new Response(message, request.IsSpnego);
        }

        /// <summary>The raw CHALLENGE, or a negTokenResp (accept-incomplete, NTLMSSP, responseToken) around it.</summary>
        public byte[] ToBytes()
        {
            if (!_isSpnego)
            {
                return _ntlmMessage;
            }

            // negState, supportedMech and responseToken as context fields [0], [1] and [2], in
            // that order.
            byte[] fields =
            [
                ..Der(0xA0, Der(EnumeratedTag, [AcceptIncomplete])),
                ..Der(0xA1, Der(OidTag, NtlmSspOid)),
                ..Der(0xA2, Der(OctetStringTag, _ntlmMessage)),
            ];
            return Der(NegTokenRespTag, Der(SequenceTag, fields));
        }
    }

    /// <summary>Reads one DER element (definite length).</summary>
    private static bool TryReadTlv(ReadOnlySpan<byte> data, out byte tag, out ReadOnlySpan<byte> content, out ReadOnlySpan<byte> rest)
    {
        tag = 0;
        content = rest = default;
        // A tag byte and at least one length byte are needed.
        if (data.Length < 2)
        {
            return false;
        }

        tag = data[0];
        var length = (int)data[1];
        var headerLength = 2;
        // Long form, where the low 7 bits count the length bytes: 0x82 0x01 0x2C gives length 300
        // and a 4-byte header.
        if (length > 0x80)
        {
            var lengthBytes = length & 0x7F;
            // At most 3 length bytes keep the length below 2^24, so the int cannot overflow.
            if (lengthBytes > 3 || data.Length < 2 + lengthBytes)
            {
                return false;
            }

            length = 0;
            foreach (var b in data.Slice(2, lengthBytes))
            {
                length = (length << 8) | b;
            }

            headerLength += lengthBytes;
        }
        else if (length == 0x80)
        {
            // 0x80 marks an indefinite length, which this reader does not take.
            return false;
        }

        // The stated content must fit in the data; rest is everything after it, for reading the
        // next element.
        if (data.Length - headerLength < length)
        {
            return false;
        }

        content = data.Slice(headerLength, length);
        rest = data[(headerLength + length)..];
        return true;
    }

    private static byte[] Der(byte tag, byte[] content)
    {
        // Short form below 0x80, else 0x81 or 0x82 and the length bytes: 300 bytes of content give
        // 0x82 0x01 0x2C.
        byte[] length = content.Length switch
        {
            < 0x80 => [(byte)content.Length],
            <= 0xFF => [0x81, (byte)content.Length],
            _ => [0x82, (byte)(content.Length >> 8), (byte)content.Length],
        };
        return [tag, ..length, ..content];
    }
}
