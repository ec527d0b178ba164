/*
 * Serves one client connection through three loops that share the connection's stream. The read
 * loop decodes messages and queues them on the received channel. One consumer passes each message
 * to the message handler and queues the reply on the outgoing channel. The other consumer encodes
 * outgoing messages and writes them back to the stream.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Concurrency;
using Microsoft.Extensions.Logging;

namespace ServiceApi.IPC;

public class TransportHandler(ITransportConnection transport, IMessageHandler messageHandler, IIpcMessageCodec transportCodec, ILogger logger) : IDisposable
{
    /// <summary>
    /// Lets only the first Dispose call complete the channels and dispose the transport.
    /// </summary>
    private readonly ThreadSafeFlag _isDisposed = new();

    
    /// <summary>
    /// Both channels are unbounded, so TryWrite fails only after the channel is completed.
    /// </summary>
    private Channel<IpcMessage> ReceivedMessagesChannel { get; } = Channel.CreateUnbounded<IpcMessage>();
    private ChannelReader<IpcMessage> ReceivedMessages => ReceivedMessagesChannel.Reader;
    
    private Channel<IpcMessage> OutgoingMessagesChannel { get; } = Channel.CreateUnbounded<IpcMessage>();
    private ChannelReader<IpcMessage> OutgoingMessages => OutgoingMessagesChannel.Reader;
    
    public void Dispose()
    {
        if (!_isDisposed.TrySet()) return;
        ReceivedMessagesChannel.Writer.TryComplete();
        OutgoingMessagesChannel.Writer.TryComplete();
        transport.Dispose();
    }

    public async Task HandleUntilClosedAsync(CancellationToken token)
    {
        /* Transfer the stream to a local variable which is SAFE to close in a finally block only when this handler is done using it. */
        var stream = transport.GetStreamAsync();
        
        try
        {
            // Both consumers start before the first read, so replies can go out while the loop
            // waits for input.
            var outgoingMessagesHandlerTask = ConsumeOutgoingMessages(stream, token);
            var receivedMessageHandlerTask = ConsumeReceivedMessages(token);
            
            // The loop ends on cancellation, on loss of the connection, or on an end-of-stream,
            // I/O or socket error. Any other exception is logged and the loop tries another read.
            while (!token.IsCancellationRequested && transport.Connected)
            {
                try
                {
                    
                    var message = await transportCodec.FromStreamAsync(stream, token);
                    await ReceivedMessagesChannel.Writer.WriteAsync(message, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (EndOfStreamException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    logger.LogInformation(ex, "Client disconnected");
                    break;
                }
                catch (SocketException ex)
                {
                    logger.LogInformation(ex, "Client disconnected");
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Unexpected error while handling IPC message");
                }
            }

            try
            {
                // Completing the writers stops any further queueing. WhenAll then makes the stream
                // disposal below wait until both consumers have returned.
                ReceivedMessagesChannel.Writer.TryComplete();
                OutgoingMessagesChannel.Writer.TryComplete();
                await Task.WhenAll(outgoingMessagesHandlerTask, receivedMessageHandlerTask);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "IPC transport exception during shutdown");
            }
        }
        finally
        {
            if (stream != null) await stream.DisposeAsync();
        }
    }
    
    private async Task ConsumeReceivedMessages(CancellationToken token)
    {
        await ReceivedMessages.ConsumeUntilCancelledAsync(async message =>
            {
                var response = await messageHandler.HandleMessage(message);
                // Handler replies share the outgoing queue with AddOutgoingMessage; once the
                // channel is completed, TryWrite returns false and the reply is dropped.
                OutgoingMessagesChannel.Writer.TryWrite(response);
            }, 
            token, 
            logger);
    }
    private async Task ConsumeOutgoingMessages(Stream stream, CancellationToken token)
    {
        await OutgoingMessages.ConsumeUntilCancelledAsync(async response =>
            {
                var bytes = transportCodec.BuildBytes(response);
                await stream.WriteAsync(bytes, token);
            }, 
            token, 
            logger);
    }

    /// <summary>
    /// Once the outgoing channel is completed, the message is discarded without an error.
    /// </summary>
    public void AddOutgoingMessage(IpcMessage message)
    {
        OutgoingMessagesChannel.Writer.TryWrite(message);
    }
}
