/*
 * Builds an executable command from an SMB header and its raw request bytes, then runs it later
 * through the returned delegate. BuildCommand parses the payload right away and picks one of
 * several execute helpers, which it captures in the command's ExecuteAsync. Each helper logs the
 * request, awaits the matching handler, logs the response and allocates a response message sized
 * as the 64-byte header plus the payload. It then sets the status and updated context and writes
 * the payload. A LOGOFF runs the callback registered through OnLogoff before its response is
 * built. READ differs from the rest: it allocates first and lets the handler fill the message.
 */
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;
using System;
using System.Threading.Tasks;
namespace SmbFileSystem.SmbCommands;
/// <summary>
/// This class is responsible for creating the appropriate SMB command based on the incoming request.
/// When a LOGOFF command has been handled it always calls the callback registered with OnLogoff. This allows the caller
/// to react appropriately upon logoff from the client.
/// </summary>
public class SmbCommandFactory(ILogger<SmbCommandFactory> logger,
	Negotiate negotiate,
	SessionSetup sessionSetup,
	TreeConnect treeConnect,
	Create create,
	Close close,
	QueryInfo queryInfo,
	IQueryDirectory queryDirectory,
	TreeDisconnect treeDisconnect,
	SessionLogoff sessionLogoff,
	Read read,
	Echo echo,
	Write write,
	Lock @lock,
	SetInfo setInfo,
	Flush flush,
	IoCtl ioctl,
	OpLockBreak opLockBreak,
	IChangeNotifyMonitor changeNotify
	) : ISmbCommandFactory, ILogoffObservable
{
	/// <summary>
	/// On logoff we don't want any of the commands (which are handled in separate queues) to happen after
	/// sending the logoff response but before the session is terminated. Currently the only way we know we are processing a logoff
	/// is if the command is LOGOFF. This seems brittle given the subtlety of the issue.
	/// </summary>
	/// <param name="onLogoff"></param>
	public void OnLogoff(Action onLogoff)
	{
		// Only one callback is held, so each call replaces the previous one; before any call,
		// LOGOFF runs the no-op default.
		_onLogoff = onLogoff;
	}

	/// <summary>
	/// Space reserved ahead of every payload for the SMB2 header, so a 16-byte payload leads to an
	/// allocation of 80 bytes.
	/// </summary>
	private const int ResponseHeaderLength = 64;

	private readonly ILogger<SmbCommandFactory> _logger = logger;
	private readonly Negotiate _negotiate = negotiate;
	private readonly SessionSetup _sessionSetup = sessionSetup;
	private readonly TreeConnect _treeConnect = treeConnect;
	private readonly Create _create = create;
	private readonly Close _close = close;
	private readonly QueryInfo _queryInfo = queryInfo;
	private readonly IQueryDirectory _queryDirectory = queryDirectory;
	private readonly TreeDisconnect _treeDisconnect = treeDisconnect;
	private readonly SessionLogoff _sessionLogoff = sessionLogoff;
	private readonly Read _read = read;
	private readonly Echo _echo = echo;
	private readonly Write _write = write;
	private readonly Lock _lock = @lock;
	private readonly SetInfo _setInfo = setInfo;
	private readonly Flush _flush = flush;
	private readonly IoCtl _ioCtl = ioctl;
	private readonly OpLockBreak _opLockBreak = opLockBreak;
	private readonly IChangeNotifyMonitor _changeNotify = changeNotify;
	private Action _onLogoff = () => { }; // This should never be called, but we assign it to avoid a null reference exception.
	/// <summary>
	/// Parsing happens here, synchronously, so a malformed payload throws from BuildCommand itself
	/// rather than from ExecuteAsync. Commands whose request carries a file handle copy it into
	/// FileHandleId; all others leave it null.
	/// </summary>
	public ISmbCommand BuildCommand(SmbHeader header, ReadOnlyMemory<byte> requestPayload, AllocateResponseMessageFunc allocateResponse)
	{
		// The empty property pattern fails only for null, so a null header is reported as
		// STATUS_NOT_SUPPORTED instead of causing a NullReferenceException further down.
		if (header is not { })
			throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
		// For SMB1 only NEGOTIATE is accepted, and its payload is never parsed; every other SMB1
		// command type is rejected.
		if (header.SmbProtocolId is SmbProtocolId.Smb1)
		{
			return header.CommandType switch
			{
				SmbCommandType.NEGOTIATE => new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteNegotiateV1Async(header, allocateResponse, ctx),
				},
				_ => throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED),
			};
		}
		// Most SMB2 commands share ExecuteCommandAsync, which uses the same component both to
		// parse the request and to handle it.
		switch (header.CommandType)
		{
			case SmbCommandType.NEGOTIATE:
			{
				var payload = _negotiate.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_negotiate,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.SESSION_SETUP:
			{
				var payload = _sessionSetup.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_sessionSetup,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.TREE_CONNECT:
			{
				var payload = _treeConnect.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_treeConnect,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.CLOSE:
			{
				var payload = _close.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_close,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.QUERY_INFO:
			{
				var payload = _queryInfo.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_queryInfo,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.TREE_DISCONNECT:
			{
				var payload = _treeDisconnect.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_treeDisconnect,
						header,
						allocateResponse,
						ctx),
				};
			}
			// LOGOFF needs no special wiring here, because ExecuteCommandAsync checks the header's
			// command type and fires the logoff callback itself.
			case SmbCommandType.LOGOFF:
			{
				var payload = _sessionLogoff.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_sessionLogoff,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.ECHO:
			{
				var payload = _echo.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_echo,
						header,
						allocateResponse,
						ctx),
				};
			}
			// FileHandleId accepts default(SmbFileHandleId?) in other branches, so plain default
			// here is also null and no handle is attached.
			case SmbCommandType.LOCK:
			{
				var payload = _lock.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_lock,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.SET_INFO:
			{
				var payload = _setInfo.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_setInfo,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.FLUSH:
			{
				var payload = _flush.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_flush,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.IOCTL:
			{
				var payload = _ioCtl.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_ioCtl,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.OPLOCK_BREAK:
			{
				var payload = _opLockBreak.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default,
					ExecuteAsync = ctx => ExecuteCommandAsync(
						payload,
						_opLockBreak,
						header,
						allocateResponse,
						ctx),
				};
			}
			// This command and the ones after it use dedicated helpers, because their handlers
			// take different arguments or build the response in a different way.
			case SmbCommandType.QUERY_DIRECTORY:
			{
				var payload = _queryDirectory.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteQueryDirectoryAsync(
						payload,
						header,
						allocateResponse,
						ctx),
				};
			}
			// CREATE attaches no handle, and its handler also receives the header, unlike the
			// generic path.
			case SmbCommandType.CREATE:
			{
				var payload = _create.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = default(SmbFileHandleId?),
					ExecuteAsync = ctx => ExecuteCreateAsync(
						payload,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.CHANGE_NOTIFY:
			{
				var payload = _changeNotify.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteChangeNotifyAsync(
						payload,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.WRITE:
			{
				var payload = _write.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteWriteAsync(
						payload,
						header,
						allocateResponse,
						ctx),
				};
			}
			case SmbCommandType.READ:
			{
				var payload = _read.Parse(requestPayload);
				return new SmbCommand
				{
					RequestHeader = header,
					FileHandleId = payload.FileHandleId,
					ExecuteAsync = ctx => ExecuteReadAsync(
						payload,
						header,
						allocateResponse,
						ctx),
				};
			}
			// Any command type without a case, including unknown values, is reported to the client
			// as not supported.
			default:
				throw new SmbException(SmbStatus.STATUS_NOT_SUPPORTED);
		}
	}

	/// <summary>
	/// The logoff callback runs after the handler has finished but before the response is
	/// serialized, allocated and returned. Any work the callback does therefore happens before this
	/// method hands back the logoff response.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteCommandAsync<TRequest>(
		TRequest request,
		ISmbCommandExecutor<TRequest> executor,
		SmbHeader header,
		AllocateResponseMessageFunc allocateResponse,
		SmbCommandContext ctx)
	{
		LogRequest(request, header, ctx);
		var response = await executor.HandleAsync(ctx, request);
		LogResponse(response, header, ctx, response.SmbStatus);
		// The header's command type is the only signal used to recognise a logoff; a LOGOFF
		// handled through another path would not fire the callback.
		if (header.CommandType == SmbCommandType.LOGOFF)
		{
			_onLogoff();
		}
		var responseBytes = response.ToBytes();
		// The payload is serialized before allocating so its exact length is known; for example, a
		// 4-byte echo response gives 64 + 4 = 68 bytes.
		var allocateLength = ResponseHeaderLength + responseBytes.Length;
		var writer = allocateResponse(allocateLength);
		writer.Status = response.SmbStatus;
		// If the handler did not replace the session context, the incoming context is passed
		// through unchanged.
		writer.UpdatedContext = response.UpdatedContext ?? ctx;
		writer.WritePayload(responseBytes);
		return writer;
	}

	/// <summary>
	/// The directory response writes itself straight into the allocated message via WriteTo, using
	/// its own Length for sizing, instead of going through an intermediate byte array. The context
	/// is always passed through unchanged.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteQueryDirectoryAsync(
	   QueryDirectoryRequest request,
	   SmbHeader header,
	   AllocateResponseMessageFunc allocateResponse,
	   SmbCommandContext ctx)
	{
		LogRequest(request, header, ctx);
		var response = await _queryDirectory.HandleAsync(ctx, request);
		LogResponse(response, header, ctx, response.SmbStatus);
		var allocateLength = ResponseHeaderLength + response.Length;
		var writer = allocateResponse.Invoke(allocateLength);
		response.WriteTo(writer);
		writer.Status = response.SmbStatus;
		writer.UpdatedContext = ctx;
		return writer;
	}

	/// <summary>
	/// Follows the same steps as the generic path, but the handler is given the request header as
	/// well.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteCreateAsync(
	   CreateRequest request,
	   SmbHeader header,
	   AllocateResponseMessageFunc allocateResponse,
	   SmbCommandContext ctx)
	{
		LogRequest(request, header, ctx);
		var response = await _create.HandleAsync(ctx, header, request);
		LogResponse(response, header, ctx, response.SmbStatus);
		var responseBytes = response.ToBytes();
		var allocateLength = responseBytes.Length + ResponseHeaderLength;
		var writer = allocateResponse.Invoke(allocateLength);
		writer.Status = response.SmbStatus;
		writer.UpdatedContext = response.UpdatedContext ?? ctx;
		writer.WritePayload(responseBytes);
		return writer;
	}

	/// <summary>
	/// No SMB1 request is parsed, so the fixed Negotiate.V1Request stands in as the logged request.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteNegotiateV1Async(
		SmbHeader header,
		AllocateResponseMessageFunc allocateResponse,
		SmbCommandContext ctx)
	{
		LogRequest(Negotiate.V1Request, header, ctx);
		var response = await _negotiate.HandleV1Async(ctx);
		LogResponse(response, header, ctx, response.SmbStatus);
		var responseBytes = response.ToBytes();
		var allocateLength = responseBytes.Length + ResponseHeaderLength;
		var writer = allocateResponse.Invoke(allocateLength);
		writer.Status = response.SmbStatus;
		writer.UpdatedContext = response.UpdatedContext ?? ctx;
		writer.WritePayload(responseBytes);
		return writer;
	}

	/// <summary>
	/// Subscribing returns an interim response whose AsyncId is copied onto the message, so that
	/// later change notifications can be matched to this request. The context is not updated.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteChangeNotifyAsync(
	  ChangeNotifyRequest request,
	  SmbHeader header,
	  AllocateResponseMessageFunc allocateResponse,
	  SmbCommandContext ctx)
	{
		LogRequest(request, header, ctx);
		var response = await _changeNotify.SubscribeAsync(ctx, header, request);
		LogResponse(response, header, ctx, response.SmbStatus);
		var responseSmbStatus = response.SmbStatus;
		var responseBytes = response.ToBytes();
		var allocateLength = responseBytes.Length + ResponseHeaderLength;
		var writer = allocateResponse.Invoke(allocateLength);
		writer.Status = responseSmbStatus;
		writer.AsyncId = response.AsyncId;
		writer.UpdatedContext = ctx;
		writer.WritePayload(responseBytes);
		return writer;
	}

	/// <summary>
	/// The status is set to STATUS_SUCCESS whatever the handler returned, and no response log line
	/// is written for writes.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteWriteAsync(
	   WriteRequest request,
	   SmbHeader header,
	   AllocateResponseMessageFunc allocateResponse,
	   SmbCommandContext ctx)
	{
		LogRequest(request, header, ctx);
		var response = await _write.HandleAsync(ctx, request);
		var responseBytes = response.ToBytes();
		var allocateLength = responseBytes.Length + ResponseHeaderLength;
		var writer = allocateResponse.Invoke(allocateLength);
		writer.Status = SmbStatus.STATUS_SUCCESS;
		writer.UpdatedContext = ctx;
		writer.WritePayload(responseBytes);
		return writer;
	}

	/// <summary>
	/// The response is allocated before the handler runs, sized by Read.ExpectedResponseLength, and
	/// the handler writes the data straight into that message rather than returning bytes.
	/// </summary>
	private async Task<SmbResponseMessage> ExecuteReadAsync(
	   ReadRequest request,
	   SmbHeader header,
	   AllocateResponseMessageFunc allocateResponse,
	   SmbCommandContext ctx)
	{
		LogRequest(request, header, ctx);
		var allocateLength = Read.ExpectedResponseLength(request);
		var response = allocateResponse.Invoke(allocateLength);
		// This checks the freshly allocated message before the handler runs, so a response is
		// logged here only when the allocation already carries a non-success status.
		if (response.Status != SmbStatus.STATUS_SUCCESS)
		{
			LogResponse(response, header, ctx, response.Status);
		}
		await _read.HandleAsync(ctx, request, response);
		// The null-coalescing assignment keeps any context the handler set and fills in the
		// incoming one only when none was set.
		response.UpdatedContext ??= ctx;
		return response;
	}

	/// <summary>
	/// Detail is added in parentheses only when the request implements ISmbLoggable; otherwise the
	/// line reads like "[#7] ECHO request" with nothing appended.
	/// </summary>
	private void LogRequest<TRequest>(TRequest request, SmbHeader header, SmbCommandContext ctx)
	{
		var ctxLog = string.Empty;
		if (request is ISmbLoggable loggable)
			ctxLog = $" ({loggable.Log(ctx)})";
		_logger.LogInformation("[#{}] {} request{}", header.MessageId, header.CommandType, ctxLog);
	}

	/// <summary>
	/// The status is passed separately rather than read from the response, because READ supplies
	/// the status of the allocated message instead of a handler result.
	/// </summary>
	private void LogResponse<TResponse>(TResponse response, SmbHeader header, SmbCommandContext ctx, SmbStatus status)
	{
		var ctxLog = string.Empty;
		if (response is ISmbLoggable loggable)
			ctxLog = $" ({loggable.Log(ctx)})";
		_logger.LogInformation("[#{}] {} response {}{}", header.MessageId, header.CommandType, status, ctxLog);
	}
}
