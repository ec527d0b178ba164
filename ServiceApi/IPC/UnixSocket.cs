/*
 * Binds a Unix domain socket at a fixed path and wraps each accepted client in a TransportHandler.
 * Listen must run before AcceptAsync: it creates any missing parent directory, binds, restricts
 * the file modes and starts listening. Dispose removes the socket file and that directory again,
 * but only if they belong to this instance.
 */
using System.Net.Sockets;
using Concurrency;
using Microsoft.Extensions.Logging;

namespace ServiceApi.IPC;

internal class UnixSocket(string socketPath) : ITransport, IDisposable
{
    private readonly Socket _socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
    private string? _createdDir = null;
    
    private readonly ThreadSafeFlag _isDisposed = new();

    public void Dispose()
    {
        _isDisposed.TrySet();
        // The bound state is read before disposal, so the file is deleted only if this socket
        // created it by binding.
        var wasBound = _socket.IsBound;
        _socket.Dispose();
        try
        {
            if (wasBound && File.Exists(socketPath))
                File.Delete(socketPath);
            // The directory is removed only if Listen created it and nothing else remains inside
            // it; cleanup errors are ignored.
            if (_createdDir != null && Directory.Exists(_createdDir) && Directory.GetFileSystemEntries(_createdDir).Length == 0) 
                Directory.Delete(_createdDir);
        }
        catch { }
    }
    
    public void Listen(string transportPath)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        
        // The path given here must equal the constructor path, because Dispose cleans up only the
        // constructor path.
        if (socketPath != transportPath)
        {
            // The configured socket path and the one being used in Listen do not match
            throw new InvalidOperationException();
        }

        var directory = Path.GetDirectoryName(socketPath);
        // CreateDirectory may also create missing ancestors, but only the leaf directory gets
        // owner-only modes and is recorded for removal.
        if (directory != null && !Directory.Exists(directory))
        {
            // We have to create the directory.
            Directory.CreateDirectory(directory);
            
            // Execute for user will help us when calling stat on this directory
            SetUnixFileMode(directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            _createdDir = directory;
        }
        
        _socket.Bind(new UnixDomainSocketEndPoint(socketPath));
        // Bind creates the socket file, so its mode can only be set afterwards and before Listen
        // accepts clients.
        SetUnixFileMode(socketPath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        _socket.Listen();
    }
    
    public async Task<TransportHandler> AcceptAsync(IMessageHandler messageHandler, IIpcMessageCodec transportMessageCodec, ILogger<SuiteIpcServer> logger, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
            
        logger.LogTrace("Waiting for connection on socket {}", socketPath);
        var clientSocket = await _socket.AcceptAsync(token);
        return new TransportHandler(new UnixSocketConnection(clientSocket), messageHandler, transportMessageCodec, logger);
    }

    public bool Bound() => _socket.IsBound;

    private void SetUnixFileMode(string path, UnixFileMode mode)
    {
        // File.SetUnixFileMode is not supported on Windows.
        if (OperatingSystem.IsWindows()) return;
        
        File.SetUnixFileMode(path, mode);
    }
}
