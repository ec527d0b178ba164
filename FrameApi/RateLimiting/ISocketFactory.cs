/*
 * Opens a network stream connected to an endpoint, cancellable by token.
 */
using System.Net;
using System.Net.Sockets;

namespace FrameApi.RateLimiting;

public interface ISocketFactory
{
    ValueTask<NetworkStream> ConnectAsync(EndPoint endPoint, CancellationToken token = default);
}
