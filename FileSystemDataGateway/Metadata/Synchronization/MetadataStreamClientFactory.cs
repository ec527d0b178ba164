/*
 * Implements IMetadataStreamClientFactory by forwarding to MetadataStreamClient.TryConnectAsync,
 * leaving both timeouts at their 10-second defaults. Connection failures reach the caller as
 * exceptions.
 */
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata.Synchronization;

public class MetadataStreamClientFactory : IMetadataStreamClientFactory
{
    public Task<IMetadataStreamClient> TryConnectAsync(
        WebSocketConnectionInfo connectionInfo,
        Action<string> onMessage,
        ILogger logger,
        CancellationToken token = default
    )
    {
        return MetadataStreamClient.TryConnectAsync(
            connectionInfo,
            onMessage,
            logger,
            token
        );
    }
}
