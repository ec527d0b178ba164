/*
 * Reads the client's dialect list, picks the highest dialect the server supports, and builds a
 * negotiate response with the server identity, current time, size limits and capabilities.
 * HandleV1Async feeds a fixed request listing exactly the supported dialects, so it always
 * succeeds.
 */
using System.Buffers.Binary;
using DateTimeSupport;

using SmbFileSystem.BinarySupport;
using SmbFileSystem.SmbSupport;
using SmbFileSystem.SmbHeaderSupport;
using ConfigurationSupport;

namespace SmbFileSystem.SmbCommands;

public class Negotiate : ISmbCommandExecutor<NegotiateRequest>
{
	/// <summary>
	/// 16 * 1024 * 1024 - 82 = 16,777,134 bytes, used as both the read limit and the write limit.
	/// </summary>
	public const int MaxReadOrWriteSize = 16 * 1024 * 1024 - 82;

	private ITimeSource _timeSource;
	private SmbServerConfig _serverConfig;

	public Negotiate(
		AppConfig appConfig,
		ITimeSource timeSource,
		SmbServerConfig serverConfig)
	{
		_timeSource = timeSource;
		_serverConfig = serverConfig;
	}

	public static readonly ushort[] SupportedDialects =
	[
		0x0210,
	];

	public NegotiateRequest Parse(ReadOnlyMemory<byte> requestPayload)
	{
		var span = requestPayload.Span;
		// The dialect count sits at byte offset 2; a count that runs past the payload makes Slice
		// throw.
		var dialectCount = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);
		var dialects = ExtractDialects(span, dialectCount);
		return new NegotiateRequest
		{
			Dialects = dialects,
		};
	}

	static private List<ushort> ExtractDialects(ReadOnlySpan<byte> payload, ushort dialectCount)
	{
		var dialectBytes = dialectCount * 2;
		var dialectsSlice = payload.Slice(SMB.NegotiateRequest.DialectListOffset, dialectBytes);
		var dialects = new List<ushort>();
		// Each dialect takes two bytes; a count of 3 gives 6 bytes, read at offsets 0, 2 and 4.
		for (var i = 0; i < dialectBytes; i += 2)
		{
			var dialect = BinaryPrimitives.ReadUInt16LittleEndian(dialectsSlice.Slice(i, 2));
			dialects.Add(dialect);
		}
		return dialects;
	}

	public static readonly NegotiateRequest V1Request = new()
	{
		Dialects = SupportedDialects.ToList(),
	};

	public Task<ISmbCommandResponse> HandleV1Async(SmbCommandContext ctx)
	{
		return HandleAsync(ctx, V1Request);
	}

	public Task<ISmbCommandResponse> HandleAsync(SmbCommandContext _, NegotiateRequest request)
	{
		// Sorting descending makes the first supported match the highest; for example, 0x0202,
		// 0x0300 and 0x0210 sort to 0x0300, 0x0210, 0x0202, and 0x0210 is picked.
		var dialect = request.Dialects
			.OrderDescending()
			.FirstOrDefault(dialect => SupportedDialects.Contains(dialect));
		// FirstOrDefault yields 0 when nothing matches, which becomes STATUS_NOT_SUPPORTED.
		if (dialect == 0) {
			throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
		}
		var response = new NegotiateResponse
		{
			DialectRevision = dialect,
			ServerGuid = _serverConfig.Guid,
			MaxTransactSize = uint.MaxValue,	// As per https://github.com/samba-team/samba/blob/7b23ffa4fd3341a16739f999c5ebec2f0eb8c9ee/source3/smbd/smb2_negprot.c#L310
			MaxReadSize = MaxReadOrWriteSize,
			MaxWriteSize = MaxReadOrWriteSize,
			SystemTime = _timeSource.Now().ToFileTimeUlong(),
			ServerStartTime = _serverConfig.StartTime,
			Capabilities = 0u
				| (uint)SMB.SerializedCapabilities.Leases
				| (uint)SMB.SerializedCapabilities.LargeMtu,
		};
		return Task.FromResult<ISmbCommandResponse>(response);
	}
}
