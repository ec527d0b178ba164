/*
 * Holds one received packet and the state for answering it. While no final response has gone out,
 * a timer repeatedly writes interim STATUS_PENDING replies that give each command in the chain an
 * async id. The final send rewrites its headers with those same ids. A one-slot semaphore keeps
 * interim and final writes from interleaving. A token source linked to the handler's token stops
 * the timer after the final send or on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using Concurrency;
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbHeaderSupport;
using SmbFileSystem.SmbSession;
using SmbFileSystem.SmbSupport;
using static SmbFileSystem.SmbPacketsHandler;

namespace SmbFileSystem;

/// <summary>
/// Dispose runs the callback supplied by whoever created the packet, which decides how its bytes
/// are released.
/// </summary>
public readonly record struct SmbRequestPacket : IDisposable
{
    public required ulong ConnectionId { get; init; }
    public required ReadOnlyMemory<byte> Bytes { get; init; }
    /// <summary>
    /// The getter is private, so the callback can only be reached through Dispose.
    /// </summary>
    public required Action OnDispose { private get; init; }

    public void Dispose()
    {
        OnDispose();
    }
}

public sealed class SmbRequest : ISmbRequest, IDisposable
{
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Stays null until the first interim reply. In that case the final response is sent with the
    /// headers it already has.
    /// </summary>
    private ulong[]? _messageAsyncIds;
    /// <summary>
    /// Parsed lazily, on the first interim or final send.
    /// </summary>
    private List<SmbHeader>? _headers;
    private bool _hasSentResponse;
    private readonly SmbRequestPacket _request;
    private readonly ChannelWriter<SmbResponsePacket> _writer;
    private readonly IAsyncIdsRepository _asyncIdsRepository;
    private readonly Func<int, SmbResponseMessage> _allocateResponseMessage;
    private readonly ILogger _logger;
    private readonly IdempotentCancellationTokenSource _tokenSource;
    private readonly CancellationToken _token;

    public SmbRequestPacket SmbRequestPacket => _request;
    public bool IsCancellationRequest => _token.IsCancellationRequested;
    public bool IsDisposed => _tokenSource.IsDisposed;

    public SmbRequest(SmbRequestPacket request, ChannelWriter<SmbResponsePacket> writer,
        IAsyncIdsRepository asyncIdsRepository, Func<int, SmbResponseMessage> allocateResponseMessage, ILogger logger, CancellationToken callerToken)
    {
        _request = request;
        _writer = writer;
        _asyncIdsRepository = asyncIdsRepository;
        _allocateResponseMessage = allocateResponseMessage;
        _logger = logger;
        // Linking to the caller's token means disposing the handler also stops this request's
        // timer and writes.
        _tokenSource = new IdempotentCancellationTokenSource(CancellationTokenSource.CreateLinkedTokenSource(callerToken));
        _token = _tokenSource.Token;
    }

    public void Dispose()
    {
        _tokenSource.Cancel();
        _tokenSource.Dispose();
    }

    /// <summary>
    /// Sends an interim reply after every timeout period until the final response is sent or the
    /// token is cancelled. A cancellation during the delay ends the task through Task.Delay's
    /// cancellation exception.
    /// </summary>
    public async Task StartPendingTimerAsync(TimeSpan timeout)
    {
        ObjectDisposedException.ThrowIf(_tokenSource.IsDisposed, this);

        while (!_hasSentResponse && !_token.IsCancellationRequested)
        {
            await Task.Delay(timeout, _token);
            await SendPendingAsync();
        }
    }

    private async Task SendPendingAsync()
    {
        using var _ = await _writeGate.AcquireSlotAsync(_token);

        // This is checked inside the gate, so a pending reply can never follow the final response.
        if (_hasSentResponse || _tokenSource.IsDisposed) return;

        var responsePacket = new SmbResponsePacket(_request.ConnectionId);
        try
        {
            _headers ??= ParseRequestHeaders(_request);

            // One id per command is drawn once and reused on later interim replies and on the
            // final response; a three-command chain gets three ids.
            _messageAsyncIds ??= Enumerable.Range(0, _headers.Count)
                .Select(_ => _asyncIdsRepository.Next())
                .ToArray();

            for (var i = 0; i < _headers.Count; i++)
            {
                var requestHeader = _headers[i];
                var responseMessage = _allocateResponseMessage(SmbHeader.Length + SmbErrorResponse.Bytes.Length);
                responsePacket.Messages.Add(responseMessage);
                responseMessage.Status = SmbStatus.STATUS_PENDING;
                responseMessage.AsyncId = _messageAsyncIds[i];
                responseMessage.WritePayload(SmbErrorResponse.Bytes);
                var hasNextCommand = i < _headers.Count - 1;
                WriteResponseHeaderAndSetPadding(requestHeader, hasNextCommand, responseMessage);
            }

            _logger.LogInformation("Sending async STATUS_PENDING for commands: {}, messageIds: {}",
                string.Join(",", _headers.Select(header => header.CommandType)),
                string.Join(",", _headers.Select(header => header.MessageId)));

            await _writer.WriteAsync(responsePacket, _token);
        }
        catch (Exception)
        {
            responsePacket.Dispose();
            throw;
        }
    }

    public async Task SendResponseAsync(SmbResponsePacket response)
    {
        // The gate makes a final send wait for any interim reply that is still being written.
        using var _ = await _writeGate.AcquireSlotAsync(_token);

        ObjectDisposedException.ThrowIf(_tokenSource.IsDisposed, this);

        _headers ??= ParseRequestHeaders(_request);

        // Messages are matched to request headers and async ids by position, so message i gets the
        // id that interim replies used for command i.
        if (_messageAsyncIds != null)
        {
            for (var i = 0; i < response.Messages.Count; i++)
            {
                var responseMessage = response.Messages[i];
                responseMessage.AsyncId = _messageAsyncIds[i];
                var hasNextCommand = i < _headers.Count - 1;
                WriteResponseHeaderAndSetPadding(_headers[i], hasNextCommand, responseMessage);
            }
        }

        await _writer.WriteAsync(response, _token);
        // Cancelling after the write stops the pending timer. _hasSentResponse is set under the
        // gate, so any interim send that was waiting then returns without writing.
        _tokenSource.Cancel();

        _hasSentResponse = true;
    }

    /// <summary>
    /// Repeats the handler's chain walk but keeps only the headers. It throws on an unparsable
    /// header or an offset outside the remaining bytes.
    /// </summary>
    private static List<SmbHeader> ParseRequestHeaders(SmbRequestPacket requestPacket)
    {
        var headers = new List<SmbHeader>();
        var requestMemory = requestPacket.Bytes;

        SmbHeader header;
        do
        {
            if (!SmbHeader.TryParse(requestMemory.Span, out header))
            {
                throw new Exception("Received non-SMB2 request header");
            }

            if (header.NextCommand != 0 && (header.NextCommand < SmbHeader.Length || header.NextCommand > requestMemory.Length))
            {
                throw new Exception("Invalid request header");
            }

            headers.Add(header);
            requestMemory = requestMemory[(int)header.NextCommand..];

        } while (header.NextCommand != 0);

        return headers;
    }
}
