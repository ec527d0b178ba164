/*
 * Declares a contract that asynchronously opens a PhoenixConnection from connection info, taking a
 * string callback and an optional cancellation token.
 */
#nullable enable
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IPhoenixConnectionFactory
{
    Task<PhoenixConnection> ConnectAsync(
        WebSocketConnectionInfo connectionInfo,
        Action<string> onMessage,
        CancellationToken token = default);
}
