/*
 * Defines a listening endpoint that binds to a path and yields one TransportHandler per accepted
 * client, plus the per-client stream connection.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace ServiceApi.IPC;

public interface ITransport : IDisposable
{
    void Listen(string transportPath);
    Task<TransportHandler> AcceptAsync(IMessageHandler messageHandler, IIpcMessageCodec transportMessageCodec, ILogger<SuiteIpcServer> logger, CancellationToken token);
    bool Bound();
}

public interface ITransportConnection : IDisposable
{
    Stream GetStreamAsync();
    bool Connected { get; }
}
