/*
 * Models the 64-byte SMB2 message header and converts it between raw little-endian packet bytes
 * and an SmbHeader. TryParse accepts SMB2 packets. Of SMB1 packets it accepts only NEGOTIATE,
 * which it maps onto an SMB2 NEGOTIATE header so that later code handles a single header shape.
 * ToBytes writes the async or the sync layout depending on whether AsyncId is set.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using SmbFileSystem.BinarySupport;

namespace SmbFileSystem.SmbHeaderSupport;

/// <see cref="https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-smb2/fb188936-5050-48d3-b350-dc43059638a4" />
public record SmbHeader
{
    /// <summary>
    /// Total header size in bytes. ToBytes also writes it into the 16-bit size field after the
    /// protocol id, and both layouts sum to it: 32 shared bytes, 16 variant bytes and a 16-byte
    /// signature.
    /// </summary>
    public const int Length = 64;

    public required SmbProtocolId SmbProtocolId { get; init; }

    /// <summary>
    /// Bitmask for SMB 2.0.2 application level framing and I/O priority for SMB 3.x.
    /// </summary>
    public required ushort CreditCharge { get; init; }

    public required SmbStatus Status { get; init; }

    public required SmbCommandType CommandType { get; init; }

    public required ushort Credits { get; init; }

    public required SmbHeaderFlags Flags { get; init; }

    public required uint NextCommand { get; init; }

    public required ulong MessageId { get; init; }

    /// <summary>
    /// Present only if the SMB2_FLAGS_ASYNC_COMMAND bit is not set in the flags.
    /// </summary>
    public required uint TreeId { get; init; }

    public required ulong SessionId { get; init; }

    /// <summary>
    /// Present only if the SMB2_FLAGS_ASYNC_COMMAND bit is set in the flags.
    /// </summary>
    public ulong? AsyncId { get; init; }

    /// <summary>
    /// ToBytes appends this array as the signature field. Nothing in this type writes to it, so
    /// every serialized header carries the same bytes.
    /// </summary>
    private static readonly byte[] Signature = new byte[16];

    /// <summary>
    /// An SMB2 packet needs at least 48 bytes and an SMB1 packet at least 5. With a shorter buffer,
    /// the span reads throw instead of returning false. An unknown protocol id or command code
    /// returns false with a null header.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> packet, [NotNullWhen(true)] out SmbHeader? header)
    {
              var protocolId = (SmbProtocolId)BinaryPrimitives.ReadUInt32LittleEndian(packet);
              if (protocolId == SmbProtocolId.Smb1)
                            return TryParseNegotiateV1(packet, out header);

              if (protocolId != SmbProtocolId.Smb2)
              {
                            header = null;
                            return false;
              }

              // The command code sits at offset 12 and is compared with SmbCommandType's
              // underlying values taken as ushort. A code with no enum member therefore fails the
              // parse instead of becoming an undefined enum value.
              ushort commandType = BinaryPrimitives.ReadUInt16LittleEndian(packet[12..]);
              IEnumerable<ushort> allCommands = Enum
                            .GetValuesAsUnderlyingType<SmbCommandType>()
                            .OfType<ushort>();
              if (!allCommands.Contains(commandType))
              {
                            header = null;
                            return false;
              }

              // Bytes 4-5, 32-35 and the signature from offset 48 are skipped. AsyncId stays null
              // and TreeId comes from offset 36.
              header = new SmbHeader
              {
                            SmbProtocolId = protocolId,
                            CreditCharge = BinaryPrimitives.ReadUInt16LittleEndian(packet[6..]),
                            Status = (SmbStatus)BinaryPrimitives.ReadUInt32LittleEndian(packet[8..]),
                            CommandType = (SmbCommandType)commandType,
                            Credits = BinaryPrimitives.ReadUInt16LittleEndian(packet[14..]),
                            Flags = (SmbHeaderFlags)BinaryPrimitives.ReadUInt32LittleEndian(packet[16..]),
                            NextCommand = BinaryPrimitives.ReadUInt32LittleEndian(packet[20..]),
                            MessageId = BinaryPrimitives.ReadUInt64LittleEndian(packet[24..]),
                            TreeId = BinaryPrimitives.ReadUInt32LittleEndian(packet[36..]),
                            SessionId = BinaryPrimitives.ReadUInt64LittleEndian(packet[40..])
              };
              return true;
    }

    /// <summary>
    /// For SMB1 only the command byte at offset 4 is inspected.
    /// </summary>
    private static bool TryParseNegotiateV1(ReadOnlySpan<byte> packet, [NotNullWhen(true)] out SmbHeader? header)
    {
              bool isNegotiateRequest = packet[4] == (byte)SmbCommandTypeV1.NEGOTIATE;
              if (!isNegotiateRequest)
              {
                            header = null;
                            return false;
              }

              header = new SmbHeader
              {
                            SmbProtocolId = SmbProtocolId.Smb1,
                            CreditCharge = 0,
                            Status = SmbStatus.STATUS_SUCCESS,
                            CommandType = SmbCommandType.NEGOTIATE,
                            Credits = 0,
                            Flags = SmbHeaderFlags.SMB2_FLAGS_NONE,
                            NextCommand = 0,
                            MessageId = 0,
                            TreeId = 0xffff_ffff,
                            SessionId = (ulong)0xffff_ffff
              };
              return true;
    }

    /// <summary>
    /// The layout is chosen from AsyncId, not from Flags. With an AsyncId, the 8 bytes after
    /// MessageId hold it. Without one, they hold 4 reserved zero bytes and then TreeId.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        AsyncId != null
                      ? BinaryBuilder
                           .LittleEndian()
                           .Append32Bits((uint)SmbProtocolId)
                           .Append16Bits(Length)
                           .Append16Bits(CreditCharge)
                           .Append32Bits((uint)Status)
                           .Append16Bits((ushort)CommandType)
                           .Append16Bits(Credits)
                           .Append32Bits((uint)Flags)
                           .Append32Bits(NextCommand)
                           .Append64Bits(MessageId)
                           .Append64Bits(AsyncId!.Value)
                           .Append64Bits(SessionId)
                           .AppendRawBytes(Signature)
                           .Build()
                      : BinaryBuilder
                           .LittleEndian()
                           .Append32Bits((uint)SmbProtocolId)
                           .Append16Bits(Length)
                           .Append16Bits(CreditCharge)
                           .Append32Bits((uint)Status)
                           .Append16Bits((ushort)CommandType)
                           .Append16Bits(Credits)
                           .Append32Bits((uint)Flags)
                           .Append32Bits(NextCommand)
                           .Append64Bits(MessageId)
                           .Append32Bits(0) // This member is reserved only when the protocol is SMB 2.x
                                            //, so while we are in pure SMB 2.x behavior, we just take the idea of reservation literally
                           .Append32Bits(TreeId)
                           .Append64Bits(SessionId)
                           .AppendRawBytes(Signature)
                           .Build();
}
