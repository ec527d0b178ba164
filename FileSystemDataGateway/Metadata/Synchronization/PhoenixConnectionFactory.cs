/*
 * Opens a stream client through the client factory, passing it the message callback and this
 * factory's logger, and wraps the client in a PhoenixConnection that shares the same id provider.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.Synchronization;

public class PhoenixConnectionFactory : IPhoenixConnectionFactory
{
    private IMetadataStreamClientFactory _clientFactory;
    private IPhoenixIdProvider _idProvider;
    private ILogger<PhoenixConnectionFactory> _logger;

    public PhoenixConnectionFactory(IMetadataStreamClientFactory clientFactory, IPhoenixIdProvider idProvider, ILogger<PhoenixConnectionFactory> logger)
    {
        _clientFactory = clientFactory;
        _idProvider = idProvider;
        _logger = logger;
    }

    public async Task<PhoenixConnection> ConnectAsync(WebSocketConnectionInfo connectionInfo, Action<string> onMessage, CancellationToken token = default)
    {
        // Whatever TryConnectAsync returns is wrapped as is; the connection's id is drawn in its
        // constructor, after the connect completes.
        return new PhoenixConnection(await _clientFactory.TryConnectAsync(connectionInfo, onMessage, _logger, token), _idProvider);
    }
}
