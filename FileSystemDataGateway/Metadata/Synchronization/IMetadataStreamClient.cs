/*
 * A disposable WebSocket connection that sends string messages, disconnects and reports its state.
 */
using System.Net.WebSockets;

namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IMetadataStreamClient : IDisposable
{
    WebSocketState State { get; }

    Task DisconnectAsync(CancellationToken token = default);

    ValueTask SendMessageAsync(string message, CancellationToken token);
}
