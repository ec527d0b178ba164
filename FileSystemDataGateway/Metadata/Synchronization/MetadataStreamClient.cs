/*
 * Wraps a ClientWebSocket that connects with bearer-token authentication, sends text messages, and
 * hands each complete received message to a callback as a string. The static TryConnectAsync is
 * the only way to build an instance: it runs the private constructor and then ConnectAsync, which
 * starts ReceiveMessageLoop on a background task. That loop is tied to a cancellation source
 * stored in _connectionTokenSource. DisconnectAsync and Dispose both cancel that source to end the
 * loop, and the one socket is shared by sending, receiving and closing.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Concurrency;
using Prelude;

namespace FileSystemDataGateway.Metadata.Synchronization;

public class MetadataStreamClient : IMetadataStreamClient
{
    private readonly Uri _hostUri;

    /// <summary>
    /// Created only after the socket connects, and cancelling it stops ReceiveMessageLoop. It is
    /// null before connecting and after Dispose.
    /// </summary>
    private CancellationTokenSource _connectionTokenSource;
    private readonly ClientWebSocket _clientSocket;
    private readonly Action<string> _onMessage;
    private readonly ILogger _logger;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _disconnectTimeout;

    /// <summary>
    /// The connect and disconnect timeouts each default to 10 seconds when not given.
    /// </summary>
    public static async Task<IMetadataStreamClient> TryConnectAsync(
        WebSocketConnectionInfo connectionInfo,
        Action<string> onMessage,
        ILogger logger,
        CancellationToken token = default,
        TimeSpan? connectTimeout = null,
        TimeSpan? disconnectTimeout = null
    )
    {
        var client = new MetadataStreamClient(
            connectionInfo,
            onMessage,
            logger,
            connectTimeout ?? TimeSpan.FromSeconds(10),
            disconnectTimeout ?? TimeSpan.FromSeconds(10)
        );
        // A failure does not produce a null result: the half-built client is disposed and the
        // exception is rethrown to the caller.
        try
        {
            await client.ConnectAsync(token);
            logger.LogDebug("Connected to metadata websocket");
            return client;
        }
        catch (Exception e)
        {
            logger.LogError(e, "failed to connect metadata websocket");
            (client as IDisposable).Dispose();
            throw;
        }
    }

    private MetadataStreamClient(
        WebSocketConnectionInfo connectionInfo,
        Action<string> onMessage,
        ILogger logger,
        TimeSpan connectTimeout,
        TimeSpan disconnectTimeout
    )
    {
        _onMessage = onMessage;
        _logger = logger;
        _connectTimeout = connectTimeout;
        _disconnectTimeout = disconnectTimeout;
        // The access token is sent twice: escaped with Uri.EscapeDataString in the query string
        // after a URL-encoded "Bearer ", and again as the plain Authorization request header
        // below.
        _hostUri = new Uri(
            connectionInfo.Url + "?vsn=2.0.0&Authorization=Bearer%20" + Uri.EscapeDataString(connectionInfo.AuthToken)
        );
        _clientSocket = new ClientWebSocket();
        _clientSocket.Options.SetRequestHeader("Authorization", "Bearer " + connectionInfo.AuthToken);
        // The preview header is added only when a preview environment is configured.
        if (connectionInfo.FramePreviewEnvironment is not null)
        {
            _clientSocket.Options.SetRequestHeader(
                "x-preview-environment",
                connectionInfo.FramePreviewEnvironment
            );
        }

        _clientSocket.Options.KeepAliveInterval = TimeSpan.FromMinutes(1);
        // Receive and send buffers are both set to 4 MB.
        _clientSocket.Options.SetBuffer(
            (int)ByteSize.FromMegaBytes(4),
            (int)ByteSize.FromMegaBytes(4)
        );
    }

    public WebSocketState State => _clientSocket.State;

    private async Task ConnectAsync(CancellationToken connectToken = default)
    {
        // The connect attempt stops at whichever comes first: the caller's token or the connect
        // timeout (10 s by default).
        using var maxWaitTokenSource = new CancellationTokenSource(_connectTimeout);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(
            connectToken,
            maxWaitTokenSource.Token
        );
        await _clientSocket.ConnectAsync(_hostUri, cts.Token);

        // A separate, long-lived source is used for the receive loop because the linked source
        // above is disposed when this method returns.
        var messageCancellationTokenSource = new CancellationTokenSource();
        var messageCancellationToken = messageCancellationTokenSource.Token;
        _connectionTokenSource = messageCancellationTokenSource;

        // Start receiving messages on a background thread, so we don't hold the connect call
        _ = Task.Run(() => ReceiveMessageLoop(messageCancellationToken), messageCancellationToken)
            .LogFaultedAsync(_logger, "Metadata websocket receive loop failed");
    }

    public async Task DisconnectAsync(CancellationToken token = default)
    {
        try
        {
            using var maxWaitTokenSource = new CancellationTokenSource(_disconnectTimeout);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token, maxWaitTokenSource.Token);
            // Close failures or timeouts are logged and swallowed rather than thrown.
            await _clientSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "Failed to close websocket connection");
        }

        // Even if we hit an exception/timeout of CloseAsync, we still want to signal that we should no longer be reading
        _connectionTokenSource?.Cancel();

        _logger.LogDebug("Successfully disconnected from metadata websocket");
    }

    public ValueTask SendMessageAsync(string message, CancellationToken token)
    {
        // The whole string goes out as one text message with EndOfMessage set.
        var bytes = Encoding.UTF8.GetBytes(message);
        return _clientSocket.SendAsync(
            new ReadOnlyMemory<byte>(bytes),
            WebSocketMessageType.Text,
            WebSocketMessageFlags.EndOfMessage,
            token
        );
    }

    /// <summary>
    /// Reads until cancelled or until the socket leaves the Open state. Fragments are appended to
    /// messageBuffer and decoded only at EndOfMessage, so a UTF-8 character split across frames
    /// still decodes whole. For example, a 200,000-byte message needs at least three receives of up
    /// to 81,920 bytes and reaches _onMessage once. An exception from _onMessage or from the socket
    /// ends the loop.
    /// </summary>
    private async Task ReceiveMessageLoop(CancellationToken token)
    {
        var messageBuffer = new List<byte>();
        do
        {
            var receiveBuffer = new byte[81920];
            var result = await _clientSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), token);
            // On a server Close, the socket is closed in reply with no cancellation token, which
            // moves it out of Open so the loop condition ends the loop.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await _clientSocket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    null,
                    CancellationToken.None
                );
                _logger.LogDebug(
                    "Successfully closed metadata websocket due to server Close message"
                );
            }
            else
            {
                var countToRead = result.Count;
                var bytes = receiveBuffer.Take(countToRead);
                messageBuffer.AddRange(bytes);

                if (result.EndOfMessage)
                {
                    var message = Encoding.UTF8.GetString(messageBuffer.ToArray());
                    _onMessage(message);
                    messageBuffer.Clear();
                }
            }
        } while (!token.IsCancellationRequested && _clientSocket.State == WebSocketState.Open);
    }

    /// <summary>
    /// The socket is disposed before the receive token is cancelled. Setting the source to null
    /// makes later Dispose or DisconnectAsync calls skip it.
    /// </summary>
    public void Dispose()
    {
        _clientSocket.Dispose();
        _connectionTokenSource?.Cancel();
        _connectionTokenSource?.Dispose();
        _connectionTokenSource = null;
    }
}
