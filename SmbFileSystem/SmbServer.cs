/*
 * Runs a loopback-only TCP server that turns incoming direct TCP frames into SMB request packets
 * and writes response packets back to their connections. An accept loop creates a connection per
 * client, and each connection reads frames into pooled buffers and posts them to the packet
 * handler's request channel. A background consumer started in the constructor drains the handler's
 * responses and frames them onto the matching connection's stream. Start, Stop and Dispose lock on
 * the instance, and a per-run cancellation source ties accept and read loops to the current run.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Concurrency;
using ConfigurationSupport;
using Microsoft.Extensions.Logging;
using SmbFileSystem.DirectTcpSupport;

namespace SmbFileSystem;

public sealed class SmbServer : IDisposable
{
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Static, so ids are shared across every server instance in the process; Interlocked
    /// increments make the first id 1.
    /// </summary>
    private static UInt64 ConnectionCounter = 0;
    
    private int? Port() {
        try {
            // server might have not bind yet or has been disposed
            return (_listener.LocalEndpoint as IPEndPoint)?.Port;
        }
        catch (ObjectDisposedException) {
            return null;
        }
    }

    /// <summary>
    /// Throws instead of returning null, for callers that expect the listener to be bound.
    /// </summary>
    private int RequirePort() {
        var portOrNull = Port();
        if (portOrNull == null) {
            throw new Exception("Tried to require port when not available");
        }
        return portOrNull.Value;
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port, which StartAsync reports back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ISmbPacketsHandler _smbPacketsHandler;
    private readonly ILogger<SmbServer> _logger;
    /// <summary>
    /// Request bodies are rented from here and returned cleared, either by the request packet's
    /// OnDispose or by the read-error path.
    /// </summary>
    private readonly ArrayPool<byte> _requestsPool = ArrayPool<byte>.Create(16777134, 50);
    private readonly ConcurrentDictionary<ulong, SmbConnection> _connections = [];
    /// <summary>
    /// Cancelled only by Dispose; it marks the instance as disposed and ends ProcessResponses.
    /// </summary>
    private readonly CancellationTokenSource _instanceCancellationTokenSource = new();
    /// <summary>
    /// Replaced on each start; StopAsync compares references to tell whether a newer run began
    /// while it waited.
    /// </summary>
    private CancellationTokenSource? _serverCancellationTokenSource;
    private readonly TimeSpan _serverStopTimeout;
    private readonly Func<Task>? _slowDownResponse;
    
    /// <summary>
    /// Recreated per start and completed by the accept loop; asynchronous continuations keep
    /// StartAsync's awaiter from running inline on that loop.
    /// </summary>
    private TaskCompletionSource _listenerStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    
    private Func<Task> _onStopAsync = () => Task.CompletedTask;
    
    /// <summary>
    /// The response consumer starts here, before any StartAsync, and a logoff from the handler
    /// triggers a stop.
    /// </summary>
    public SmbServer(AppConfig appConfig, ISmbPacketsHandler smbPacketsHandler, ILogger<SmbServer> logger, TimeSpan? serverStopTimeout = null, Func<Task>? slowDownResponse = null) {
        if (appConfig.UseSlowDownSmbResponses) {
            _slowDownResponse = slowDownResponse ?? (() => Task.Delay(TimeSpan.FromMicroseconds(10)));
        }
        _smbPacketsHandler = smbPacketsHandler;
        _logger = logger;
        _serverStopTimeout = serverStopTimeout ?? TimeSpan.FromSeconds(5);

        _ = Task.Run(() => ProcessResponses(_instanceCancellationTokenSource.Token));
        
        _smbPacketsHandler.OnLogoff(RequestStop);
    }

    /// <summary>
    /// Both paths wait for the accept loop to signal; an already running server returns its bound
    /// port at once, while a fresh start reads the port only after the listener has started.
    /// </summary>
    public async Task<int> StartAsync() {
        if (StartImpl(out var port)) {
            await _listenerStarted.Task;
            return port.Value;
        }
        await _listenerStarted.Task;
        return RequirePort();
    }
    
    /// <summary>
    /// Synchronized locks on the instance, the same lock Stop and Dispose use, so start, stop and
    /// dispose never interleave.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private bool StartImpl([NotNullWhen(true)] out int? port) {
        AssertNotDisposed();
        if (IsRunning) {
            _logger.LogInformation("[localhost:{}] server already running", Port());
            port = RequirePort();
            return true;
        }

        _listenerStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _serverCancellationTokenSource = new CancellationTokenSource();
        _listener.Start();
        IsRunning = true;
        _ = Task.Run(() => AcceptConnections(_listener));
        port = null;
        return false;
    }
    
    public void OnStop(Func<Task> onStopAsync) {
        _onStopAsync = onStopAsync;
    }

    /// <summary>
    /// The stop task is discarded, so the logoff callback does not wait for connections to drain.
    /// </summary>
    private void RequestStop() => StopAsync();
    
    /// <summary>
    /// Stopping the listener first blocks new clients; the method then polls every 25 ms until all
    /// connections have been removed or the timeout (five seconds by default) elapses, and only
    /// then cancels the run.
    /// </summary>
    public async Task StopAsync() {
        AssertNotDisposed();
        var run = _serverCancellationTokenSource;
        _listener.Stop();
        _logger.LogInformation("[localhost:{}] waiting on connections to stop", Port());
        var stopWatch = Stopwatch.StartNew();
        while (_connections.IsEmpty == false && stopWatch.Elapsed < _serverStopTimeout) {
            await Task.Delay(TimeSpan.FromMilliseconds(25));
        }
        stopWatch.Stop();
        if (_connections.IsEmpty == false) {
            _logger.LogWarning("[localhost:{}] timed out waiting on connections, stopping anyway", Port());
        }
        if (run == _serverCancellationTokenSource) Stop(); // not a later run, started while this stop waited
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void Stop() {
        AssertNotDisposed();
        if (IsRunning == false) return;
        var port = Port();
        IsRunning = false;
        _serverCancellationTokenSource!.Cancel();
        _listener.Stop();
        ClearConnections();
        _onStopAsync();
        _logger.LogInformation("[localhost:{}] stopped server", port);
    }

    /// <summary>
    /// Clearing also drops entries whose handler has not yet called OnClientDisconnected; that
    /// later TryRemove then finds nothing and does nothing.
    /// </summary>
    private void ClearConnections() {
        foreach (var (_, connection) in _connections) {
            connection.Close();
        }

        _connections.Clear();
    }
    
    private void AssertNotDisposed() {
        if (_instanceCancellationTokenSource.IsCancellationRequested) throw new ObjectDisposedException(nameof(SmbServer));
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose() {
        // A repeated Dispose returns early; Stop must run before the cancel, because Stop asserts
        // that the instance is not disposed.
        if (_instanceCancellationTokenSource.IsCancellationRequested) return;
        Stop();
        _instanceCancellationTokenSource.Cancel();
    }
    
    private void OnClientConnected(SmbConnection connection) {
        _logger.LogInformation("[localhost:{}, connection:{}] client connected.", Port(), connection.Id);
        _connections[connection.Id] = connection;
    }

    private void OnClientDisconnected(SmbConnection connection) {
        _logger.LogInformation("[localhost:{}, connection:{}] client disconnected and last response was sent.", Port(), connection.Id);
        _connections.TryRemove(connection.Id, out _);
    }

    /// <summary>
    /// Signals readiness before the first accept. Cancelling the run token makes
    /// AcceptTcpClientAsync throw, which ends this task.
    /// </summary>
    private async Task AcceptConnections(TcpListener listener) {
        _listenerStarted.TrySetResult();
        _logger.LogInformation("[localhost:{}] Started SMB server", Port());
        while (IsRunning) {
            var connectedClient = await listener.AcceptTcpClientAsync(_serverCancellationTokenSource!.Token);
            
            var connection = new SmbConnection {
                Id = Interlocked.Increment(ref ConnectionCounter),
                Client = connectedClient,
            };
            
            OnClientConnected(connection);
            
            // Each connection runs on its own task; once its read loop ends, the client is closed
            // and removed, so later responses for it are dropped.
            _ = Task.Run(async () => {
                await HandleConnectionAsync(connection);
                connection.Close();
                OnClientDisconnected(connection);
            });
        }
    }

    private async Task HandleConnectionAsync(SmbConnection connection) {
        var stream = connection.Stream;
        
        // create a disposable copy of the connection token source
        // so we can dispose it without actually cancelling the original one
        // which is holding the server to stay up and running
        await using var disposableToken = new AsyncDisposableToken();
        // Linked so that either the server run ending or this handler returning cancels pending
        // reads and channel writes.
        using var connectionCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(disposableToken.Token, _serverCancellationTokenSource!.Token);
        while (stream.CanRead && _serverCancellationTokenSource.IsCancellationRequested == false) {
            byte[]? smbRequestPacketBytes = null;
            try {
                // A null result is taken as end of stream and ends the connection.
                var directTcpHeaderBytes = await stream.TryReadBytesAsync(DirectTcpHeader.HeaderLength, null, connectionCancellationTokenSource.Token);
                if (directTcpHeaderBytes == null) return;

                // An unparsable header is skipped, and the next bytes are read as a fresh header.
                if (DirectTcpHeader.TryParse(directTcpHeaderBytes, out var directTcpHeader) == false) continue;
                        
                // The rented array may be longer than the message, which is why the packet slices
                // it to MessageLength.
                smbRequestPacketBytes = await stream.TryReadBytesAsync(directTcpHeader.MessageLength, _requestsPool, connectionCancellationTokenSource.Token);
                        
                if (smbRequestPacketBytes == null) {
                    return;
                }
                            
                var smbPacketRequest = BuildSmbPacketRequest(connection, smbRequestPacketBytes, directTcpHeader.MessageLength);
                // From here the request packet owns the pooled buffer and returns it when
                // disposed.
                await _smbPacketsHandler.RequestPackets.WriteAsync(smbPacketRequest, connectionCancellationTokenSource.Token);
            }
            catch (Exception e) {
                // return unneeded packet bytes back to the pool
                if (smbRequestPacketBytes != null) {
                    // After logging, the loop keeps reading while the stream is readable and the
                    // run is active.
                    _requestsPool.Return(smbRequestPacketBytes, clearArray: true);
                }
                _logger.LogError(e, "[localhost:{}, connection:{}] An error occurred while reading incoming Smb Message.", Port(), connection.Id);
            }
        }
    }

    private SmbRequestPacket BuildSmbPacketRequest(SmbConnection connection, byte[] messageBytes, int messageLength) {
        return new SmbRequestPacket {
            ConnectionId = connection.Id,
            Bytes = messageBytes.AsMemory(..messageLength),
            OnDispose = () => {
                // return bytes to pool when done processing the message
                _requestsPool.Return(messageBytes, clearArray: true);
            },
        };
    }

    /// <summary>
    /// Runs from construction until Dispose cancels the instance token, across any number of start
    /// and stop cycles.
    /// </summary>
    private async Task ProcessResponses(CancellationToken token) {
        await _smbPacketsHandler.Responses.ConsumeUntilCancelledAsync(async smbPacketResponse => {
            if (_slowDownResponse != null) await _slowDownResponse();
            // Disposing after the write, or on an early return, releases the message buffers and
            // the request's pooled bytes.
            using var response = smbPacketResponse;

            // send the response only if the connection still exists
            if (!_connections.TryGetValue(smbPacketResponse.ConnectionId, out var connection)) {
                return;
            }
            var stream = connection.Stream;
                        
            // The frame length covers every message at its declared length, padding included,
            // matching what WriteToAsync emits.
            var directTcpResponseHeaderBytes = DirectTcpHeader.Create(smbPacketResponse.Length);
            
            if (stream.CanWrite) {
                await stream.WriteAsync(directTcpResponseHeaderBytes, token);
                foreach (var message in smbPacketResponse.Messages) {
                    await message.WriteToAsync(stream, token);
                }
            }
        }, token, _logger);
    }

    /// <summary>
    /// Its token is linked into the connection's cancellation source, and disposal cancels it
    /// before disposing the underlying source.
    /// </summary>
    private class AsyncDisposableToken : IAsyncDisposable
    {
        private readonly CancellationTokenSource _source = new();
        public CancellationToken Token => _source.Token;

        public async ValueTask DisposeAsync() {
            await _source.CancelAsync();
            _source.Dispose();
        }
    }
}
