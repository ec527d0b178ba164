/*
 * Tries to open a stream client, returning null if none is made. Each received message is passed
 * to onMessage.
 */
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IMetadataStreamClientFactory
{
    Task<IMetadataStreamClient?> TryConnectAsync(
        WebSocketConnectionInfo connectionInfo,
        Action<string> onMessage,
        ILogger logger,
        CancellationToken token = default);
}
