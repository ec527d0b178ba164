/*
 * Wraps a metadata stream client with a connection id taken once from the id provider. Each
 * outgoing message is built through PhoenixProtocol from that id plus a new per-message id.
 */
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.Synchronization;

public class PhoenixConnection
{
    private IMetadataStreamClient _client;
    private IPhoenixIdProvider _idProvider;
    private readonly string _id;

    public PhoenixConnection(IMetadataStreamClient client, IPhoenixIdProvider idProvider)
    {
        _client = client;
        _idProvider = idProvider;
        _id = _idProvider.NextId();
    }

    /// <summary>
    /// The null-conditional makes this false when no client is held.
    /// </summary>
    public bool IsOpen => _client?.State == WebSocketState.Open;

    public WebSocketState State => _client.State;

    public ValueTask SendMessageAsync(string channel, string eventName, object body, CancellationToken token)
    {
        return _client.SendMessageAsync(PhoenixProtocol.CreateMessage(_id, _idProvider.NextId(), channel, eventName, body), token);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    public async Task ShutdownAndDisposeAsync()
    {
        await _client.ShutdownAndDisposeAsync();
    }
}
