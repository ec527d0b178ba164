/*
 * Adapts a server pipe stream as a connection, so disposing the returned stream also closes the
 * pipe.
 */
using System.IO.Pipes;

namespace ServiceApi.IPC;

internal class NamedPipeConnection(NamedPipeServerStream stream) : ITransportConnection, IDisposable
{
    public void Dispose() => stream.Dispose();

    public Stream GetStreamAsync() => stream;
    public bool Connected => stream.IsConnected;
}
