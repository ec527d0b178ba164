/*
 * Maps the 4-character create context tags to CreateContextName in both directions. It also reads
 * the lease and durable-reconnect request contexts from their data bytes and writes the
 * fixed-layout bodies of the response contexts. Each response type produces its bytes through
 * ToBytes.
 */
using System.Buffers.Binary;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystemControlCodes;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

/// <summary>
/// Unknown comes first, so a default value reads as Unknown.
/// </summary>
public enum CreateContextName
{
    Unknown,
    SMB2_CREATE_REQUEST_LEASE,
    SMB2_CREATE_QUERY_ON_DISK_ID,
    SMB2_CREATE_QUERY_MAXIMAL_ACCESS_REQUEST,
    SMB2_AAPL_CREATE_CONTEXT,
    SMB2_CREATE_DURABLE_HANDLE_REQUEST,
    SMB2_CREATE_DURABLE_HANDLE_RECONNECT,
}

/// <summary>The 4-character tags of the create contexts (MS-SMB2 2.2.13.2); unknown tags parse to Unknown.</summary>
public static class CreateContextNameStringSupport
{
    /// <summary>
    /// One table serves both directions, so a tag added here is both parsed and written.
    /// </summary>
    private static readonly (CreateContextName Name, string Tag)[] Tags =
    [
        (CreateContextName.SMB2_CREATE_REQUEST_LEASE, "RqLs"),
        (CreateContextName.SMB2_CREATE_QUERY_ON_DISK_ID, "QFid"),
        (CreateContextName.SMB2_CREATE_QUERY_MAXIMAL_ACCESS_REQUEST, "MxAc"),
        (CreateContextName.SMB2_AAPL_CREATE_CONTEXT, "AAPL"),
        (CreateContextName.SMB2_CREATE_DURABLE_HANDLE_REQUEST, "DHnQ"),
        (CreateContextName.SMB2_CREATE_DURABLE_HANDLE_RECONNECT, "DHnC"),
    ];

    /// <summary>
    /// No entry has Unknown, so FirstOrDefault yields the default tuple and Unknown gives null.
    /// </summary>
    public static string? StringValue(CreateContextName name) =>
        Tags.FirstOrDefault(it => it.Name == name).Tag;

    public static CreateContextName ParseName(ReadOnlySpan<byte> bytes)
    {
        foreach (var (name, tag) in Tags)
        {
            // The length check comes before decoding, and the match is exact and case-sensitive:
            // "rqls" gives Unknown.
            if (bytes.Length == tag.Length && System.Text.Encoding.ASCII.GetString(bytes) == tag)
            {
                return name;
            }
        }

        return CreateContextName.Unknown;
    }
}

/// <summary>SMB2_CREATE_REQUEST_LEASE (MS-SMB2 2.2.13.2.8).</summary>
public record LeaseRequest : ICreateContextData
{
    public required Guid LeaseKey { get; init; }
    public required LeaseState LeaseState { get; init; }
    public uint LeaseFlags { get; init; }
    public ulong LeaseDuration { get; init; }

    /// <summary>
    /// Needs at least 32 bytes: key at 0 to 15, state at 16, flags at 20 and duration at 24; a
    /// shorter span throws.
    /// </summary>
    public static LeaseRequest Parse(ReadOnlySpan<byte> bytes) => new()
    {
        LeaseKey = new Guid(bytes[..16]),
        LeaseState = (LeaseState)BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]),
        LeaseFlags = BinaryPrimitives.ReadUInt32LittleEndian(bytes[20..]),
        LeaseDuration = BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]),
    };

    /// <summary>Grants the lease state the client asked for.</summary>
    public LeaseResponse BuildResponse(bool isReconnect) => new() { LeaseKey = LeaseKey, LeaseState = LeaseState };
}

/// <summary>SMB2_CREATE_RESPONSE_LEASE (MS-SMB2 2.2.14.2.10).</summary>
public record LeaseResponse : ICreateContextData
{
    public required Guid LeaseKey { get; init; }
    public required LeaseState LeaseState { get; init; }

    /// <summary>
    /// 32 bytes: 16-byte key, 4-byte state, and zero flags and duration.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .AppendGuid(LeaseKey)
            .Append32Bits((uint)LeaseState)
            .Append32Bits(0) // LeaseFlags
            .Append64Bits(0UL) // LeaseDuration
            .Build();
}

/// <summary>
/// No fields are read; the context's presence alone is the request.
/// </summary>
public record CreateDurableHandleRequest : ICreateContextData;

public record CreateDurableHandleResponse : ICreateContextData
{
    /// <summary>
    /// Eight zero bytes, the body of this reply.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() => new byte[8];
}

public record ReconnectDurableHandleRequest : ICreateContextData
{
    public required SmbFileHandleId FileHandleId { get; init; }

    /// <summary>
    /// The handle id is read from the start of the context data.
    /// </summary>
    public static ReconnectDurableHandleRequest Parse(ReadOnlySpan<byte> bytes) =>
        new() { FileHandleId = SmbFileHandleId.FromBytes(bytes) };
}

/// <summary>SMB2_CREATE_QUERY_ON_DISK_ID response (MS-SMB2 2.2.14.2.9).</summary>
public record QueryOnDiskIdResponse : ICreateContextData
{
    public required FileId FileId { get; init; }

    /// <summary>
    /// 32 bytes: the 8-byte file id, a zero volume id and 16 zero bytes.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .Append64Bits(FileId)
            .Append64Bits(0UL) // VolumeId
            .AppendPadding(16)
            .Build();
}

/// <summary>SMB2_CREATE_QUERY_MAXIMAL_ACCESS response (MS-SMB2 2.2.14.2.5): full access.</summary>
public record QueryMaximalAccessResponse : ICreateContextData
{
    private const uint FileAllAccess = 0x001F01FF;

    /// <summary>
    /// 8 bytes: a success status, then the access mask.
    /// </summary>
    public ReadOnlyMemory<byte> ToBytes() =>
        BinaryBuilder.LittleEndian()
            .Append32Bits(0) // QueryStatus: STATUS_SUCCESS
            .Append32Bits(FileAllAccess)
            .Build();
}
