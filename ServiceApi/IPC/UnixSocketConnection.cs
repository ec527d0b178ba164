/*
 * Adapts an accepted socket as a connection; each stream it returns owns the socket and closes it
 * on disposal.
 */
using System.Net.Sockets;

namespace ServiceApi.IPC;

internal class UnixSocketConnection(Socket socket) : ITransportConnection, IDisposable
{
    public void Dispose() => socket.Dispose();

    public Stream GetStreamAsync() => new NetworkStream(socket, true);
    public bool Connected => socket.Connected;
}
