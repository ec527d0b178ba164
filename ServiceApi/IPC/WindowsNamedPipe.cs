using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace ServiceApi.IPC;

/// <summary>
/// Each AcceptAsync creates a new pipe server instance, so a separate Listen step is not needed.
/// </summary>
internal class WindowsNamedPipe : ITransport, IDisposable
{
    private readonly string _pipeName;

    public WindowsNamedPipe(string pipeName)
    {
        _pipeName = PipeNameFromPath(pipeName);
    }

    /// <summary>
    /// Expects the full \\.\pipe\name form and keeps only the name. Input shorter than that prefix
    /// makes Substring throw.
    /// </summary>
    private static string PipeNameFromPath(string fullPath) => fullPath.Substring(@"\\.\pipe\".Length);

    public void Listen(string transportPath)
    {
        // No need to listen for this on windows, as AcceptAsync will create a NamedPipeServerStream which listens and waits for a connection
    }
    
    public async Task<TransportHandler> AcceptAsync(IMessageHandler messageHandler, 
        IIpcMessageCodec transportMessageCodec, ILogger<SuiteIpcServer> logger, CancellationToken token)
    {
        logger.LogInformation("Waiting for connection on named pipe {}", _pipeName);
        // MaxAllowedServerInstances lets the next accept create another instance while earlier
        // clients stay connected.
        var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync(token);
        
        return new TransportHandler(new NamedPipeConnection(server), messageHandler, transportMessageCodec, logger);
    }

    public bool Bound() => false; // Accept function will always create a listening pipe
    
    public void Dispose()
    {
        // This object currently holds no unmanaged resources
    }
}
