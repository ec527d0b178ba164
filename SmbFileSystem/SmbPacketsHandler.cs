/*
 * Turns incoming SMB2 request packets into queued commands, and turns the command queues' results
 * into response packets on an outbound channel. The constructor starts two background loops. One
 * reads request packets, wraps each in an SmbRequest, starts its pending timer, splits compound
 * chains into commands and hands them to the command queues as one unit. The other reads the queue
 * results, builds one response packet per request with headers, padding and error messages for
 * failed commands, and sends it through that request. Lease-break and change-notify notifications
 * skip the queues and go straight onto the response channel.
 */
using System.Threading.Channels;
using Concurrency;
using Microsoft.Extensions.Logging;
using SmbFileSystem.BinarySupport;
using SmbFileSystem.FileSystem;
using SmbFileSystem.SmbCommands;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;

namespace SmbFileSystem;

public sealed class SmbPacketsHandler : ISmbPacketsHandler, ILogoffObservable, IChangeNotifyObserver, ILeaseObserver, IDisposable
{
    /// <summary>
    /// Only used as the buffer size for the default pooled allocator when the caller supplies none.
    /// </summary>
    private const int MaxSmbResponseSize = 0x100050;
    /// <summary>
    /// Both channels are unbounded, so writers never wait for space; the request channel is fed
    /// from outside through RequestPackets.
    /// </summary>
    private readonly Channel<SmbRequestPacket> _requestPackets = Channel.CreateUnbounded<SmbRequestPacket>();
    private readonly Channel<SmbResponsePacket> _responses = Channel.CreateUnbounded<SmbResponsePacket>();

    private readonly ISmbCommandFactory _smbCommandFactory;
    private readonly IAsyncIdsRepository _asyncIdsRepository;
    private readonly ISmbCommandQueues _commandQueues;
    private readonly ILogger<SmbPacketsHandler> _logger;
    private readonly Action<SmbRequest>? _smbRequestObserver;
    private readonly IByteArrayAllocator _byteArrayAllocator;
    private readonly TimeSpan _pendingResponseThreshold;
    /// <summary>
    /// Its token is handed to every SmbRequest and command context, so one Cancel in Dispose
    /// reaches all in-flight requests.
    /// </summary>
    private readonly CancellationTokenSource _disposalTokenSource;
    private readonly CancellationToken _token;

    public ChannelWriter<SmbRequestPacket> RequestPackets => _requestPackets.Writer;
    public ChannelReader<SmbResponsePacket> Responses => _responses.Reader;
    internal ChannelWriter<SmbResponsePacket> ResponsesWriter => _responses.Writer;
    internal Task CommandQueueResponseConsumerTask { get; }
    internal Task RequestPacketConsumerTask { get; }

    public SmbPacketsHandler(
        ISmbCommandFactory smbCommandFactory,
        IChangeNotifyMonitor changeNotify,
        ILeaseMonitor leaseMonitor,
        IAsyncIdsRepository asyncIdsRepository,
        ISmbCommandQueues commandQueues,
        ILogger<SmbPacketsHandler> logger,
        IByteArrayAllocator? byteArrayAllocator = null,
        TimeSpan? pendingResponseThreshold = null,
        Action<SmbRequest>? smbRequestObserver = null,
        CancellationTokenSource? disposalTokenSource = null
    )
    {
        _logger = logger;
        // Without a threshold, a request waits 60 seconds before its first interim STATUS_PENDING
        // reply.
        _pendingResponseThreshold = pendingResponseThreshold ?? TimeSpan.FromSeconds(60);
        _smbCommandFactory = smbCommandFactory;
        _asyncIdsRepository = asyncIdsRepository;
        _commandQueues = commandQueues;
        _byteArrayAllocator = byteArrayAllocator ?? new ByteArrayPoolAllocator(MaxSmbResponseSize);
        _smbRequestObserver = smbRequestObserver;
        _disposalTokenSource = disposalTokenSource ?? new CancellationTokenSource();
        _token = _disposalTokenSource.Token;
        // Registration makes the monitors call the OnNotification overloads below.
        changeNotify.RegisterObserver(this);
        leaseMonitor.RegisterObserver(this);

        // Both loops run from construction until cancellation or channel completion; the tasks are
        // exposed internally so their completion can be awaited.
        RequestPacketConsumerTask = Task.Run(RequestPacketsConsumerAsync);
        CommandQueueResponseConsumerTask = Task.Run(SmbCommandResponsesConsumerAsync);
    }

    public void Dispose()
    {
        // Cancelling before completing the channels stops the request loop and the pending timers
        // first. The queue-response loop is given CancellationToken.None, so this cancel does not
        // end its consumption directly.
        _disposalTokenSource.Cancel();
        _disposalTokenSource.Dispose();
        _requestPackets.Writer.TryComplete();
        _responses.Writer.TryComplete();
    }

    /// <summary>
    /// Precondition: the payload is already written, so Length is larger than the bare header size.
    /// For a message followed by another in a compound reply, Length is first padded to an 8-byte
    /// boundary. Only then is the header built, so it reflects the final length. Its bytes
    /// overwrite the start of the buffer, which was sized to reserve room for them.
    /// </summary>
    public static void WriteResponseHeaderAndSetPadding(SmbHeader requestHeader, bool hasNextCommand, SmbResponseMessage response)
    {
        if (response.Length == SmbHeader.Length)
        {
            throw new Exception("Make sure you write the payload on the response before calling this function");
        }

        if (hasNextCommand)
        {
            response.Length += ByteAlignment.Padding(response.Length, 8);
        }

        var responseHeader = requestHeader.CreateResponse(response, hasNextCommand).ToBytes();

        responseHeader.CopyTo(response.Bytes);
    }

    /// <summary>
    /// A lease break is an unsolicited message rather than a reply to a pending request. Its header
    /// is derived from the subscribing request's header with TreeId 0, MessageId ulong.MaxValue and
    /// the OPLOCK_BREAK command.
    /// </summary>
    public async Task OnNotification(LeaseNotification notification)
    {
        var subscription = notification.Subscription; var response = notification.Response;
        _logger.LogInformation("[#{}] LeaseBreak notification ({}, fh: {})", subscription.RequestHeader.MessageId, response.Log,
            subscription.FileHandle.Id.StringValue);

        var responseBytes = response.ToBytes();
        // The buffer holds the header followed by the payload, so its size is the sum of the two.
        var messageSize = responseBytes.Length + SmbHeader.Length;
        var responseMessage = AllocateResponseMessage(messageSize);
        responseMessage.Status = SmbStatus.STATUS_SUCCESS;
        responseMessage.WritePayload(response.ToBytes());
        var responseHeader = subscription.RequestHeader with
        {
            TreeId = 0,
            MessageId = ulong.MaxValue,
            CommandType = SmbCommandType.OPLOCK_BREAK,
            Status = SmbStatus.STATUS_SUCCESS
        };
        WriteResponseHeaderAndSetPadding(responseHeader, false, responseMessage);
        var responsePacket = new SmbResponsePacket(subscription.ConnectionId);
        responsePacket.Messages.Add(responseMessage);
        await _responses.Writer.WriteAsync(responsePacket);
    }

    /// <summary>
    /// The reply reuses the subscription's AsyncId and request header, which pairs it with the
    /// change-notify request that is still waiting. Its status comes from the notification itself.
    /// </summary>
    public async Task OnNotification(ChangeNotification notification)
    {
        var subscription = notification.Subscription; var response = notification.Response;
        _logger.LogInformation("[#{}] ChangeNotify notification ({}, {})", subscription.RequestHeader.MessageId,
            response.SmbStatus, response.Log);
        var responseBytes = response.ToBytes();
        var messageSize = responseBytes.Length + SmbHeader.Length;
        var responseMessage = AllocateResponseMessage(messageSize);
        responseMessage.AsyncId = subscription.AsyncId;
        responseMessage.Status = response.SmbStatus;
        responseMessage.WritePayload(responseBytes);
        WriteResponseHeaderAndSetPadding(subscription.RequestHeader, false, responseMessage);
        var responsePacket = new SmbResponsePacket(subscription.ConnectionId);
        responsePacket.Messages.Add(responseMessage);
        await _responses.Writer.WriteAsync(responsePacket);
    }


    public void OnLogoff(Action onLogoff)
    {
        _smbCommandFactory.OnLogoff(onLogoff);
    }

    /// <summary>
    /// On failure, both the request and the packet are disposed before the exception is rethrown to
    /// the consume loop. This releases the packet through its OnDispose callback and cancels the
    /// request's timer.
    /// </summary>
    private async Task RequestPacketsConsumerAsync()
    {
        await _requestPackets.Reader.ConsumeUntilCancelledAsync(requestPacket =>
        {
            var smbRequest = new SmbRequest(requestPacket, _responses.Writer, _asyncIdsRepository, AllocateResponseMessage, _logger, _token);
            try
            {
                // The timer task is not awaited; its faults are only logged under this message.
                smbRequest.StartPendingTimerAsync(_pendingResponseThreshold).LogFaultedAsync(_logger, "Pending Async Exception");
                // The observer sees each request before its commands are queued.
                _smbRequestObserver?.Invoke(smbRequest);
                EnqueueRequestCommands(smbRequest);
            }
            catch
            {
                smbRequest.Dispose();
                requestPacket.Dispose();
                throw;
            }
        }, _token, _logger);
    }

    /// <summary>
    /// Length is set to the requested size, not to the buffer size the allocator returns. Disposing
    /// the message hands the buffer back to the same allocator.
    /// </summary>
    private SmbResponseMessage AllocateResponseMessage(int size)
    {
        var message = _byteArrayAllocator.Allocate(size);
        return new SmbResponseMessage
        {
            Bytes = message,
            Length = size,
            OnDispose = () => _byteArrayAllocator.Return(message)
        };
    }

    /// <summary>
    /// Walks a compound chain, where each header's NextCommand is the offset of the next message
    /// measured from the start of the current one. For example, offsets 0x70, 0x68, 0 give three
    /// commands. Each command's bytes run from the end of its header to the next offset, or to the
    /// end of the packet for the last one. All commands go to the queues as one request.
    /// </summary>
    private void EnqueueRequestCommands(SmbRequest smbRequest)
    {
        var commandContext = new SmbCommandContext(smbRequest.SmbRequestPacket.ConnectionId, _token);
        var requestMemory = smbRequest.SmbRequestPacket.Bytes;

        var hasMore = false;
        var commands = new List<ISmbCommand>();
        do
        {
            if (!SmbHeader.TryParse(requestMemory.Span, out var header))
            {
                _logger.LogError("Failed to parse SMB request header");
                throw new Exception("Received non-SMB2 request header");
            }

            // The check comes before the int cast, because a larger value would turn negative
            // after the cast.
            if (header.NextCommand > int.MaxValue)
            {
                _logger.LogError("Got next command past maximum offset");
                throw new Exception("Invalid request header");
            }

            var nextOffset = (int)header.NextCommand;
            // A non-zero offset must be large enough to contain a header and must stay inside the
            // remaining bytes. This stops the slices below from throwing or reading into the wrong
            // message.
            if (nextOffset != 0 && (nextOffset < SmbHeader.Length || nextOffset > requestMemory.Length))
            {
                _logger.LogError("Got next command offset outside of request bounds");
                throw new Exception("Invalid request header");
            }

            hasMore = nextOffset > 0;
            var requestBytes = hasMore ? requestMemory[SmbHeader.Length..nextOffset] : requestMemory[SmbHeader.Length..];
            requestMemory = requestMemory[nextOffset..];

            var command = _smbCommandFactory.BuildCommand(header, requestBytes, AllocateResponseMessage);
            commands.Add(command);
        } while (hasMore);

        _commandQueues.AddRequest(new SmbCommandQueueRequest
        {
            Commands = commands,
            SmbCommandContext = commandContext,
            SmbRequest = smbRequest,
        });
    }

    /// <summary>
    /// Each queue result becomes one response packet, with messages in command order. The using
    /// disposes the SmbRequest after the send, which also stops its pending timer.
    /// </summary>
    private async Task SmbCommandResponsesConsumerAsync()
    {
        await _commandQueues.Responses.ConsumeUntilCancelledAsync(async queueResponse =>
        {
            using var _ = queueResponse.SmbRequest;

            var responsePacket = new SmbResponsePacket(queueResponse.SmbRequest.SmbRequestPacket);

            for (var i = 0; i < queueResponse.Responses.Count; i++)
            {
                // Every message except the last is padded and flagged as having a successor. With
                // three responses, indices 0 and 1 are padded and index 2 is not.
                var hasNextCommand = i < queueResponse.Responses.Count - 1;
                var response = queueResponse.Responses[i];

                if (response.ResponseMessage != null)
                {
                    WriteResponseHeaderAndSetPadding(response.RequestHeader, hasNextCommand, response.ResponseMessage);
                    responsePacket.Messages.Add(response.ResponseMessage);
                }

                if (response.Exception != null)
                {
                    // Exceptions are mapped to SMB statuses: SmbException carries its own,
                    // argument range errors become STATUS_INVALID_PARAMETER, cancellations become
                    // STATUS_RETRY, and anything else becomes STATUS_UNSUCCESSFUL.
                    var status = response.Exception switch
                    {
                        SmbException e => e.Status,
                        ArgumentOutOfRangeException => SmbStatus.STATUS_INVALID_PARAMETER,
                        TaskCanceledException => SmbStatus.STATUS_RETRY,
                        _ => SmbStatus.STATUS_UNSUCCESSFUL
                    };

                    var logLevel = response.Exception switch
                    {
                        SmbException e when e.Status is SmbStatus.STATUS_INVALID_HANDLE or SmbStatus.STATUS_NO_SUCH_FILE => LogLevel.Warning,
                        SmbException => LogLevel.Error,
                        ArgumentOutOfRangeException or TaskCanceledException => LogLevel.Error,
                        _ => LogLevel.Critical
                    };

                    // For these expected statuses the exception object is left out of the log
                    // entry, so only the message line is written.
                    var exception = response.Exception switch
                    {
                        SmbException { Status: SmbStatus.STATUS_ACCESS_DENIED or SmbStatus.STATUS_INVALID_HANDLE
                            or SmbStatus.STATUS_NO_SUCH_FILE
                            or SmbStatus.STATUS_OBJECT_NAME_COLLISION
                            or SmbStatus.STATUS_OBJECT_PATH_INVALID
                            or SmbStatus.STATUS_NOT_SUPPORTED
                            or SmbStatus.STATUS_NAME_TOO_LONG
                        } => null,
                        _ => response.Exception
                    };

                    _logger.Log(logLevel, exception, "[#{}] {} response {}",
                        response.RequestHeader.MessageId,
                        response.RequestHeader.CommandType,
                        status);

                    // Each failed command still adds a message to the packet, so the client gets
                    // an error response for it.
                    AppendErrorResponseMessage(response.UpdatedContext, responsePacket, response.RequestHeader, status, hasNextCommand);
                }
            }

            try
            {
                await queueResponse.SmbRequest.SendResponseAsync(responsePacket);
            }
            catch (Exception)
            {
                // Once sent, the packet belongs to the channel reader. If sending fails, it is
                // disposed here so its pooled buffers are returned.
                responsePacket.Dispose();
                throw;
            }
        }, CancellationToken.None, _logger);
    }

    /// <summary>
    /// Builds a standard error-body message with the given status. It carries the command's updated
    /// context and is appended to the packet being assembled.
    /// </summary>
    private void AppendErrorResponseMessage(SmbCommandContext context, SmbResponsePacket responsePacket, SmbHeader requestHeader, SmbStatus status, bool hasNextCommand = false)
    {
        var responseMessage = AllocateResponseMessage(SmbErrorResponse.Bytes.Length + SmbHeader.Length);
        responseMessage.UpdatedContext = context;
        responseMessage.Status = status;
        responseMessage.WritePayload(SmbErrorResponse.Bytes);
        WriteResponseHeaderAndSetPadding(requestHeader, hasNextCommand, responseMessage);
        responsePacket.Messages.Add(responseMessage);
    }
}
