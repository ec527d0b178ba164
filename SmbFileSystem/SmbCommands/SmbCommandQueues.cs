/*
 * Runs the commands of incoming SMB requests and publishes each request's results on one shared
 * unbounded response channel. A request whose first command names a file handle goes to a queue
 * for that handle. The queue comes from a reference-counted dictionary keyed by the handle's
 * string value, and its reference travels with the request in QueueReference. Other requests start
 * executing at once. Consumers read Responses until Dispose completes the channel.
 */
using System.Threading.Channels;
using Concurrency.ReferenceCounting;
using Microsoft.Extensions.Logging;
using SmbFileSystem.SmbSession;

namespace SmbFileSystem.SmbCommands;

public sealed class SmbCommandQueues : ISmbCommandQueues
{
    public ChannelReader<SmbCommandQueueResponse> Responses => _responses.Reader;

    private readonly Channel<SmbCommandQueueResponse> _responses = Channel.CreateUnbounded<SmbCommandQueueResponse>();

    private readonly ConcurrentReferenceCounterDictionary<string, SmbCommandQueue> _queues;

    private readonly ILogger<SmbCommandQueues> _logger;

    public SmbCommandQueues(ILogger<SmbCommandQueues> logger)
    {
        _logger = logger;
        // The factory gives every new queue HandleCommandsAsync as its callback, so queued and
        // direct requests are executed by the same method.
        _queues = new(() => new SmbCommandQueue(HandleCommandsAsync, _logger));
    }

    internal int ChannelCount => _queues.Count;

    public void Dispose()
    {
        _responses.Writer.TryComplete();
    }

    public void AddRequest(SmbCommandQueueRequest request)
    {
        // Only the first command decides the queue. An empty command list also yields null and is
        // run directly.
        var smbFileHandleId = request.Commands.FirstOrDefault()?.FileHandleId;
        if (smbFileHandleId == null)
        {
            // Process the request immediately
            HandleCommandsAsync(request);
            return;
        }

        var reference = _queues.GetOrCreate(smbFileHandleId.Value.StringValue);
        request.QueueReference = reference;

        if (!reference.Value.Channel.Writer.TryWrite(request))
        {
            _logger.LogError("Failed to write request to channel");
            throw new Exception("Failed to write smb request to channel");
        }
    }

    private async Task HandleCommandsAsync(SmbCommandQueueRequest queueRequest)
    {
        var responses = new List<SmbCommandResponseEntry>();
        var context = queueRequest.SmbCommandContext;

        // Commands run strictly in order, each receiving the context left by the previous one. A
        // command that throws is recorded with the last good context, and the loop goes on to the
        // next command.
        foreach (var entry in queueRequest.Commands)
            try
            {
                var response = await entry.ExecuteAsync(context);
                context = response.UpdatedContext ?? context;
                responses.Add(new SmbCommandResponseEntry
                {
                    UpdatedContext = context,
                    RequestHeader = entry.RequestHeader,
                    ResponseMessage = response,
                    Exception = null
                });
            }
            catch (Exception e)
            {
                responses.Add(new SmbCommandResponseEntry
                {
                    UpdatedContext = context,
                    RequestHeader = entry.RequestHeader,
                    ResponseMessage = null,
                    Exception = e
                });
            }

        // On an unbounded channel TryWrite fails only once the writer is completed, as after
        // Dispose. No consumer will then receive this response, so the request is disposed here.
        if (!_responses.Writer.TryWrite(new SmbCommandQueueResponse
            {
                Responses = responses,
                SmbRequest = queueRequest.SmbRequest
            }))
        {
            _logger.LogError("Failed to write response to response channel");
            queueRequest.SmbRequest.Dispose();
        }
    }
}
